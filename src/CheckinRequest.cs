/*
 * Request payload carrying a value and a waiter PIN for check-in.
 */
namespace Brarovo.Front.Api.SyleLor
{
    public class CheckinRequest
    {
        public string Value { get; set; }
        
        public string WaiterPin { get; set; }
    }
}
