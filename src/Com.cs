/*
 * Calls methods and reads or sets properties on Office COM objects by name, using reflection's
 * InvokeMember, so callers pass member names as strings. The three call helpers share one error
 * rule: a TargetInvocationException is unwrapped and its inner exception is rethrown, so callers
 * see the Office error itself. Mensagem gives readable text from a still-wrapped exception, and
 * Liberar releases a COM wrapper once a caller is done with it.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace TalbeRa.OfficeAddin
{
    /// <summary>
    /// Acesso a objetos COM do Office por late binding (IDispatch), sem usar a
    /// palavra-chave dynamic e sem referenciar as DLLs do Office em tempo de compilacao.
    /// </summary>
    internal static class Com
    {
        internal static object Invocar(object alvo, string metodo, params object[] argumentos)
        {
            try
            {
                return alvo.GetType().InvokeMember(metodo,
                    BindingFlags.InvokeMethod, null, alvo, argumentos);
            }
            catch (TargetInvocationException ex)
            {
                // ExceptionDispatchInfo keeps the inner exception's original stack trace when it
                // is rethrown; with no inner exception, the wrapper itself is rethrown unchanged.
                if (ex.InnerException != null)
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        internal static object Ler(object alvo, string propriedade)
        {
            try
            {
                return alvo.GetType().InvokeMember(propriedade,
                    BindingFlags.GetProperty, null, alvo, null);
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException != null)
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        internal static void Definir(object alvo, string propriedade, object valor)
        {
            try
            {
                alvo.GetType().InvokeMember(propriedade,
                    BindingFlags.SetProperty, null, alvo, new object[] { valor });
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException != null)
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Mensagem amigavel de uma excecao vinda do Office.</summary>
        internal static string Mensagem(Exception e)
        {
            var atual = e;
            // Peels nested wrappers until it reaches one that is not a wrapper or has no inner
            // exception. For example,
            // TargetInvocationException(TargetInvocationException(COMException)) returns the
            // COMException's message.
            while (atual is TargetInvocationException && atual.InnerException != null)
                atual = atual.InnerException;
            return atual.Message;
        }

        internal static void Liberar(object o)
        {
            try
            {
                // Null and non-COM objects are skipped, and any failure during release is
                // swallowed so cleanup never interrupts the caller.
                if (o != null && Marshal.IsComObject(o))
                    Marshal.ReleaseComObject(o);
            }
            catch { }
        }
    }
}
