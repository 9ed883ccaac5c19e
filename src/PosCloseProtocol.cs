/*
 * Sends one close request for a SWiP order and turns any answer other than HTTP 204 into an
 * exception. Close checks its inputs, then builds the escaped action URL, a JSON body and the
 * merchant headers. It hands them to the supplied post delegate or, when none is given, to Post,
 * which makes a single HTTPS POST and returns the status code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Brarovo.Front.Api.SyleLor
{
	internal static class PosCloseProtocol
	{
		// Уточнить результат после неприемлемого ответа SWiP нетрудно;
		// ошибочно отправить новую сумму закрытия значительно опаснее.
		internal static void Close(string host,int port,string token,string merchant,
			string store,string cash,string id,decimal amount,
			Func<Uri,string,IDictionary<string,string>,int> post=null,
			string requestId=null)
		{
			if(amount<0m || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(token) ||
				string.IsNullOrWhiteSpace(merchant) || string.IsNullOrWhiteSpace(store) ||
				string.IsNullOrWhiteSpace(cash))
				throw new InvalidOperationException("SWiP: неполные параметры закрытия.");
			// Escaping keeps an id such as "a/b" in one path segment ("a%2Fb"), so the id cannot
			// change the route.
			Uri endpoint=new UriBuilder("https",host,port,"/pos-orders/"+Uri.EscapeDataString(id)+"/actions/mark-as-closed").Uri;
			// Invariant culture always gives a dot separator, so 1234.50m is sent as 1234.50
			// whatever the till's regional settings are; a zero amount passes the check above.
			string body="{\"amount\":"+amount.ToString(CultureInfo.InvariantCulture)+"}";
			var headers=new Dictionary<string,string>{
				["Authorization"]="Bearer "+token,["X-Merchant-ID"]=merchant,
				["X-Store-ID"]=store,["X-Cash-ID"]=cash,["Api-Version"]="2"};
			if(requestId!=null)
			{
				Guid parsedRequest;
				// Only the 32-hex-digit form without hyphens is accepted; a value with hyphens or
				// braces stops the close before anything is sent.
				if(!Guid.TryParseExact(requestId,"N",out parsedRequest))
					throw new InvalidOperationException("SWiP: некорректный идентификатор запроса. Обратитесь в поддержку.");
				headers["X-Request-ID"]=requestId;
			}
			if((post??Post)(endpoint,body,headers)!=204)
				throw new InvalidOperationException("SWiP: закрытие не подтверждено ожидаемым HTTP 204; требуется сверка статуса.");
		}
		private static int Post(Uri endpoint,string body,IDictionary<string,string> headers)
		{
			HttpWebRequest request=(HttpWebRequest)WebRequest.Create(endpoint);
			request.Method="POST";request.Timeout=10000;
			request.ReadWriteTimeout=10000;
			// With redirects off, a 3xx answer is not followed, so it cannot become a 204 from
			// another address.
			request.AllowAutoRedirect=false;request.ContentType="application/json";
			foreach(KeyValuePair<string,string> header in headers)
				request.Headers[header.Key]=header.Value;
			byte[] data=Encoding.UTF8.GetBytes(body);request.ContentLength=data.Length;
			using(Stream stream=request.GetRequestStream())stream.Write(data,0,data.Length);
			// GetResponse raises WebException for 4xx and 5xx answers, so those leave Close as
			// that exception rather than as a status code.
			using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())return (int)response.StatusCode;
		}
	}
}
