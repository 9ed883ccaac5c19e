/*
 * Reads the split requirement through a delegate before a precheck and turns any failure into
 * cancellation; a read error is wrapped with the original as inner exception, and a cancellation
 * is rethrown as is.
 */
namespace Brarovo.Front.Api.SyleLor
{
    internal static class PrecheckSplitGuard
    {
        internal enum Requirement
        {
            Disabled,
            Allowed,
            Required
        }

        internal static void EnsureReady(System.Func<Requirement> readRequirement)
        {
            Requirement required;
            try { required = readRequirement(); }
            catch (System.OperationCanceledException) { throw; }
            catch (System.Exception exception)
            {
                throw new System.OperationCanceledException("SelnoRen (тест): не удалось проверить разделение заказа. Пречек отменён. Обратитесь к администратору.", exception);
            }
            // An enum holds any cast integer, so a value like (Requirement)7 cancels here, while
            // the three defined values pass.
            if (required != Requirement.Disabled && required != Requirement.Allowed && required != Requirement.Required)
                throw new System.OperationCanceledException("SelnoRen (тест): неизвестный результат проверки разделения. Пречек отменён. Обратитесь к администратору.");
        }
    }
}
