/*
 * Journal contract: each order key opens a disposable session that reads and saves operation
 * records.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal interface IOperationJournal
    {
        IOperationSession Open(string orderKey);
    }

    internal interface IOperationSession : IDisposable
    {
        IReadOnlyList<OperationRecord> Read();
        void Save(OperationRecord record);
    }
}
