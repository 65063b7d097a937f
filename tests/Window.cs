using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Peldevik.RfidProgrammer.Tests
{
    /// <summary>
    /// The program's window on a thread of its own, driven through its buttons. Message boxes are
    /// closed as they open (which answers No to a question) and kept as "caption: text".
    /// </summary>
    sealed class Window : IDisposable
    {
        readonly System.Windows.Forms.Timer _boxCloser = new System.Windows.Forms.Timer { Interval = 50 };
        public readonly MainForm Form = new MainForm();
        public readonly List<string> Boxes = new List<string>();
        public readonly Label Account, Credits, ReaderState, Status;

        public Window()
        {
            Account = Find<Label>(l => l.Text == "Compte non connecté");
            Credits = Find<Label>(l => l.Text.StartsWith("Crédits disponibles"));
            ReaderState = Find<Label>(l => l.Text == "Lecteur non connecté");
            Status = Find<Label>(l => l.Text == "Posez une seule puce sur le lecteur.");
            _boxCloser.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.OfType<Form>().Where(f => f != Form && f.Visible).ToList())
                {
                    // Mono's message box keeps its text in this field.
                    Boxes.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box));
                    box.Close();
                }
            };
            _boxCloser.Start();
            Form.Show();
        }

        /// <summary>
        /// Mono's WinForms posts every await continuation to the first thread that made a window,
        /// so all window tests run on one thread that lives as long as the test run.
        /// </summary>
        static readonly BlockingCollection<Action> Jobs = new BlockingCollection<Action>();

        static Window()
        {
            var thread = new Thread(() => { foreach (var job in Jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Jobs.Add(() => { try { body(); } catch (Exception ex) { error = ex; } done.Set(); });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public T Find<T>(Func<T, bool> match) where T : Control { return All(Form).OfType<T>().First(match); }

        static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }

        /// <summary>
        /// Clicks the button and pumps messages until its job has ended.
        /// </summary>
        public void Click(string text)
        {
            Find<Button>(b => b.Text == text).PerformClick();
            WaitFor(() => !Form.UseWaitCursor);
        }

        public void WaitFor(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
                if (DateTime.UtcNow > until) throw new TimeoutException("Statut : " + Status.Text + " ; fenêtres : " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
            }
            while (!done());
        }

        /// <summary>
        /// Puts COM3 in the port list as Windows would list the reader, and connects it.
        /// </summary>
        public void ConnectReader()
        {
            var ports = Find<ComboBox>(c => true);
            ports.Items.Insert(0, "COM3");
            ports.SelectedIndex = 0;
            Click("CONNECTER");
        }

        /// <summary>
        /// Sets the number to give and clicks PROGRAMMER ET VÉRIFIER.
        /// </summary>
        public void Program(int number)
        {
            Find<NumericUpDown>(n => true).Value = number;
            Click("PROGRAMMER ET VÉRIFIER");
        }

        public void Dispose()
        {
            _boxCloser.Dispose();
            Form.Close();
            Form.Dispose();
        }
    }

    static class Field
    {
        static readonly string FieldPath = Path.Combine(Path.GetTempPath(), "readerb-field-" + Guid.NewGuid().ToString("N") + ".txt");

        /// <summary>
        /// Places tags in front of the stand-in reader, one "EPC TID [locked]" a line.
        /// </summary>
        public static void Place(params string[] tags)
        {
            File.WriteAllLines(FieldPath, tags);
            Environment.SetEnvironmentVariable("READERB_FIELD", FieldPath);
        }

        /// <summary>
        /// The EPC of the first tag in the field.
        /// </summary>
        public static string Epc() { return File.ReadAllText(FieldPath).Split(' ')[0]; }
    }
}
