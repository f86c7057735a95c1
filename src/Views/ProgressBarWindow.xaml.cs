using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Communication;

namespace LantaDor.Views
{
    /// <summary>
    /// One bar per task; closes itself once every task is done.
    /// </summary>
    public partial class ProgressBarWindow : Window, IDisposable
    {
        private readonly IProgressTask[] _tasks;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        private bool _closed;

        public ProgressBarWindow(string title, params IProgressTask[] tasks)
        {
            InitializeComponent();
            Title = title;
            _tasks = tasks;
            _timer.Tick += (_, __) => Refresh();
            // Ticks only while the window is shown, so a task done before that cannot close it
            // ahead of ShowDialog.
            Loaded += (_, __) => _timer.Start();
            Refresh();
        }

        private void Refresh()
        {
            TaskList.ItemsSource = _tasks.Where(t => t != null).Select(t => new
            {
                Name = ResourceService.GetString(t.Name),
                t.Operation,
                Percent = float.IsFinite(t.Progress) ? t.Progress * 100 : 0,
            }).ToList();
            if (IsLoaded && _tasks.All(t => t == null || t.Done))
                Dispose();
        }

        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            _timer.Stop();
            base.OnClosed(e);
        }

        public void Dispose()
        {
            if (!_closed)
                Close();
        }
    }
}
