/*
 * Declares MovimentacaoIntegracao with one instance method, connectDB, which does nothing when
 * called.
 */
namespace TelmeNo
{
    class MovimentacaoIntegracao
    {
        public void connectDB()
        {
        }
    }
}
