using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalbeNor.Tests
{
    /// <summary>
    /// Closes each message box that a test shows, so no run waits for a click, and keeps their
    /// captions in Captions.
    /// </summary>
    public abstract class ClosesBoxes : IDisposable
    {
        private readonly Timer timer = new Timer { Interval = 50 };
        protected readonly List<string> Captions = new List<string>();

        protected ClosesBoxes()
        {
            timer.Tick += (sender, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Captions.Add(box.Text);
                    box.Close();
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
