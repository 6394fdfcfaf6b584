using System.Windows.Forms;

namespace RallaZa
{
    static class Program
    {
        static void Main()
        {
            // Without showui the form closes itself in Load; Mono then throws this as Run goes on.
            try { Application.Run(new LETOUpdate()); } catch (System.ObjectDisposedException) { }
        }
    }
}
