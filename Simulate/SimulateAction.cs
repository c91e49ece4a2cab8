/*
 * Asks the user in a Yes/No message box whether a simulated step succeeded, and throws
 * SimulatedFailureException for any answer but Yes.
 */
using System;
using System.Windows.Forms;

namespace Simulate
{
    static class SimulateAction
    {
        public static void Run(string message, string title)
        {
            if (MessageBox.Show(message + "\n\nErfolgreich abgeschlossen?", "Simulation: " + title, MessageBoxButtons.YesNo) != DialogResult.Yes)
                throw new SimulatedFailureException();
        }
    }
}
