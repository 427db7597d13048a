/*
 * Stores the given object in a static property and opens a new, non-modal AnaForm on each call.
 */
using System.Windows.Forms;

namespace ideal
{
    public static class IdealHost
    {
        public static object Sistem { get; private set; }

        public static void Initialize(object sistem)
        {
            Sistem = sistem;
        }

        public static void OpenForm(object sistem)
        {
           
            Initialize(sistem);

            AnaForm anaForm = new AnaForm();
            anaForm.Show();
        }
    }
}
