/*
 * Hosts the Worker in a window: once shown, it runs Worker.Start on the thread pool with callbacks
 * that add and complete list rows and move the progress bar. Adding a row blocks with Invoke
 * because the Worker needs the row index as the step id; the other updates post with BeginInvoke.
 * Close stays disabled until the Worker returns, and its result becomes RebootNeeded.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrileRex.TDA.Update.Common;
using PrileRex.TDA.UpdateRefresh;

namespace PrileRex.TDA.Update
{
    /// <summary>
    /// Shows the steps of the Worker with their results, the download progress and the latest log message.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly Options _options;

        private readonly FontResourceMap _fonts = new FontResourceMap();

        private readonly ListView _details = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None };

        /// <summary>
        /// A step of 10 means each StepTaskProcess call advances a tenth of the default 0 to 100
        /// range.
        /// </summary>
        private readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Bottom, Step = 10 };

        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 24, AutoEllipsis = true };

        private readonly Button _close = new Button { Dock = DockStyle.Bottom, Height = 36, Text = "Close", Enabled = false };

        private readonly Font _failedFont;

        public bool RebootNeeded { get; private set; }

        public MainForm(Options options)
        {
            _options = options;

            Text = "TDA Update";
            ClientSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;

            var title = new Label { Dock = DockStyle.Top, Height = 48, TextAlign = ContentAlignment.MiddleLeft, Font = CreateFont("Poppins-Medium", 16) };
            title.Text = options.IsUninstall ? "Uninstalling TDA" : options.IsUpdate ? $"Updating TDA to {options.UpdateVersion}" : "Registering TDA";

            _details.Font = CreateFont("Lato-Regular", 10);
            _details.Columns.Add("Step", 400);
            _details.Columns.Add("Result", 220);
            _failedFont = CreateFont("Lato-Bold", 10, FontStyle.Bold);
            _status.Font = CreateFont("Roboto-Regular", 9);
            _close.Font = CreateFont("Poppins-Regular", 10);
            _close.Click += (sender, e) => Close();

            // Docked controls claim their edges in reverse order of adding. Close, added last,
            // therefore sits at the very bottom below the status and progress bar, and the Fill
            // list, added first, takes what remains.
            Controls.Add(_details);
            Controls.Add(title);
            Controls.Add(_progress);
            Controls.Add(_status);
            Controls.Add(_close);

            LogManager.LogMessage += ShowLogMessage;
            // The event is static, so the handler is removed on close; otherwise later log
            // messages would still reach this disposed form.
            FormClosed += (sender, e) => LogManager.LogMessage -= ShowLogMessage;
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);

            var worker = new Worker(_options, AddItem, CompleteItem, SetTaskProcessPosition, StepTaskProcess);
            // The Worker runs on a pool thread so the message loop stays free to draw the
            // callbacks' updates. Because the method is async void, an exception from the Worker
            // is rethrown on the UI thread.
            RebootNeeded = await Task.Run(() => worker.Start());
            _close.Enabled = true;
        }

        private Font CreateFont(string name, float size, FontStyle style = FontStyle.Regular)
        {
            var font = new Font(_fonts[name], size, style);
            try
            {
                // Measuring throws on Mono, whose libgdiplus cannot draw a font that a private collection
                // loaded from memory.
                _ = font.Height;
                return font;
            }
            catch (ArgumentException)
            {
                // FontResourceMap's AddFontMemResourceEx has made the family available by its name too.
                return new Font(_fonts[name].Name, size, style);
            }
        }

        private int? AddItem(string text)
        {
            // Invoke waits for the UI thread so the new row's index can be returned as the step
            // id. Indexes stay valid because this form never removes rows.
            return (int)Invoke(new Func<int>(() => _details.Items.Add(new ListViewItem(new[] { text, "" })).Index));
        }

        private void CompleteItem(int? id, bool success, string message)
        {
            // The delegate's id is nullable, and a null id has no row to update.
            if (id == null)
            {
                return;
            }

            OnUiThread(() =>
            {
                var item = _details.Items[id.Value];
                item.SubItems[1].Text = message;
                if (!success)
                {
                    item.Font = _failedFont;
                    item.ForeColor = Color.Firebrick;
                }
            });
        }

        private void SetTaskProcessPosition(int position)
        {
            // Positions are clamped because ProgressBar.Value throws outside Minimum to Maximum;
            // for example, 130 becomes 100.
            OnUiThread(() => _progress.Value = Math.Max(_progress.Minimum, Math.Min(_progress.Maximum, position)));
        }

        private void StepTaskProcess()
        {
            OnUiThread(() => _progress.PerformStep());
        }

        private void ShowLogMessage(object sender, LogMessageEventArgs e)
        {
            OnUiThread(() => _status.Text = e.Message);
        }

        private void OnUiThread(Action action)
        {
            // Updates are dropped before the window has a handle or after it is disposed, since
            // BeginInvoke would throw then.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(action);
            }
        }
    }
}
