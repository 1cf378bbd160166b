/*
 * Turns a named build phase and its item count into one overall percentage on a progress form,
 * using fixed phase weights that sum to 100, then processes pending window messages so the form
 * can redraw.
 */
using System;
using System.Windows.Forms;

namespace QuareRio.SELNOVEL.UI
{
    public class BuildProgressReporter
    {
        private static readonly (string Name, int WeightPct)[] Phases =
        {
            ("Collecting network nodes",            5),
            ("Creating structures",                30),
            ("Creating pipes",                     25),
            ("Connecting pipes",                   15),
            ("Applying sump depths",                5),
            ("Building alignments & profiles",     20),
        };

        private readonly ProgressForm _form;

        public BuildProgressReporter(ProgressForm form)
        {
            _form = form;
        }

        public void Report(string phase, int current, int total)
        {
            int offset = 0;
            int thisPhaseWeight = 0;
            bool foundCurrent = false;
            // The offset adds up the weights of the phases listed before the matching name. An
            // unknown name gets weight 0 and an offset of 100.
            foreach (var p in Phases)
            {
                if (p.Name == phase) { thisPhaseWeight = p.WeightPct; foundCurrent = true; }
                else if (!foundCurrent) offset += p.WeightPct;
            }

            double phaseFrac = total > 0 ? Math.Max(0, Math.Min(1, (double)current / total)) : 0.0;
            // For "Creating pipes" at 10 of 40, the offset is 35, the fraction is 0.25 and 25 ×
            // 0.25 rounds to 6, so the result is 41.
            int overall = offset + (int)Math.Round(thisPhaseWeight * phaseFrac);
            string sub = total > 0 ? $"{current} / {total}" : "";

            _form.SetPhase(phase + "...", overall, sub);
            // Processes queued window messages so the updated form repaints.
            Application.DoEvents();
        }

        public void Complete(string finalMessage)
        {
            _form.SetPhase(finalMessage, 100, "");
            Application.DoEvents();
        }
    }
}
