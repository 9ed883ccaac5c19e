using System;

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

    /// <summary>
    /// Saves one changed order as a transition of its group.
    /// </summary>
    internal interface IFinancialTransitionStore
    {
        void SaveTransition(SwipData changed);
    }
}
