using System;
using Brarovo.Front.Api.SyleLor.Modules.Storage;

namespace Brarovo.Front.Api.SyleLor.Modules.Finance
{
    /// <summary>
    /// Save without an id saves everything, while Get works on a single order.
    /// </summary>
    internal interface IFinancialOrderStore
    {
        SwipData[] Snapshot();
        SwipData Get(Guid id);
        void Save(Guid? id = null);
    }
}
