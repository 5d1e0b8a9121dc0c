/*
 * Shows an updater window that runs Updater.Run on a thread-pool task and reflects its status,
 * byte progress and final outcome in labels, a progress bar and three hidden buttons. The
 * constructor wires the updater's Log, Status and Progress callbacks. Status and Progress send UI
 * changes through Post, which queues them with BeginInvoke, while logging writes straight to a
 * file under a lock. OnShown starts the first run and the retry button starts later ones, and the
 * _working flag keeps runs from overlapping. Finish then closes the window, launches the game, or
 * shows a notice that either offers a retry or counts down to auto-close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IFighter.Launcher
{
    // 업데이터 창. 진행률과 상태를 이 창에 그린다. 업데이트는 백그라운드 스레드에서 실행하고,
    // 화면 갱신만 UI 스레드로 되돌린다. 안내 화면은 20초가 지나면 스스로 닫힌다.
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Seconds the countdown starts from when a non-failure notice is shown; the timer ticks
        /// once per second and closes the form at zero.
        /// </summary>
        private const int NoticeCloseSeconds = 20;
        private readonly Updater _updater;
        private readonly string _launchError;
        /// <summary>
        /// Cancelled when the form starts closing so a running update can stop; the same token is
        /// passed to every run, including retries.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly Label _status;
        private readonly Label _detail;
        private readonly ProgressBar _bar;
        private readonly Button _home;
        private readonly Button _retry;
        private readonly Button _close;
        /// <summary>
        /// A WinForms timer, so its Tick runs on the UI thread and may touch controls directly; the
        /// same object is also the lock for log writes.
        /// </summary>
        private readonly System.Windows.Forms.Timer _closeTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Null when the log file could not be created; every use goes through ?. so logging
        /// quietly does nothing in that case.
        /// </summary>
        private readonly StreamWriter _log;
        /// <summary>
        /// Seconds left before auto-close; ShowNotice sets it to NoticeCloseSeconds and each timer
        /// tick decrements it.
        /// </summary>
        private int _closeIn;
        /// <summary>
        /// True from StartWork until Finish; both run on the UI thread (Finish arrives through
        /// Post), so the flag is only touched there.
        /// </summary>
        private bool _working;
        /// <summary>
        /// Environment.TickCount of the last posted progress update, shared by background progress
        /// calls through Interlocked.
        /// </summary>
        private long _lastProgressTick;
        // Status/Progress는 백그라운드 스레드에서 호출된다. 화면 갱신만 UI 스레드로 보내고,
        // 로그는 스레드에서 바로 쓴다(StreamWriter는 잠금으로 보호된다).
        // 진행률은 파일마다 들어오므로 1/10초로 묶어 보내고, 마지막 건은 늘 보낸다.

        public LauncherForm(Updater updater, string launchError)
        {
            _updater = updater;
            _launchError = launchError;
            // Reads the installed version before the window appears; Finish calls this again so
            // the title shows a version that was just installed.
            ShowVersionInTitle();
            ClientSize = new Size(460, 176);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(16, 20, 30);
            ForeColor = Color.White;
            Font = new Font("Malgun Gothic", 9f);

            // ExtractAssociatedIcon can throw for an unreadable executable path; the catch keeps
            // the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { /* 아이콘을 읽지 못하면 기본 아이콘을 쓴다 */ }

            // 위쪽 강조 띠.
            Controls.Add(new Panel { Bounds = new Rectangle(0, 0, ClientSize.Width, 4), BackColor = Color.FromArgb(255, 158, 26) });
            Controls.Add(new Label
            {
                Text = "아이파이터",
                Bounds = new Rectangle(20, 16, 420, 26),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(255, 217, 77),
                Font = new Font("Malgun Gothic", 13f, FontStyle.Bold),
            });
            _status = new Label
            {
                Bounds = new Rectangle(20, 50, 420, 44),
                BackColor = Color.Transparent,
                Text = "버전을 확인하는 중...",
            };
            // Maximum is 1000 so ShowProgress can show tenths of a percent; the bar stays a
            // marquee until a total size is known.
            _bar = new ProgressBar
            {
                Bounds = new Rectangle(20, 100, 420, 14),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Maximum = 1000,
            };
            _detail = new Label
            {
                Bounds = new Rectangle(20, 118, 420, 18),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(178, 190, 215),
                TextAlign = ContentAlignment.MiddleRight,
            };
            // The three buttons share one row and stay hidden until ShowNotice reveals them; the
            // close button is narrowed to 78 so it ends at x=440, like the other controls.
            _home = MakeButton("홈페이지 열기", 150);
            _retry = MakeButton("다시 시도", 256);
            _close = MakeButton("닫기", 362);
            _close.Width = 78;
            Controls.AddRange(new Control[] { _status, _bar, _detail, _home, _retry, _close });
            // Opening the homepage also closes the launcher, whether or not the browser started.
            _home.Click += delegate { OpenHome(); Close(); };
            // Retry reuses StartWork, whose _working guard ignores clicks while a run is active.
            _retry.Click += delegate { StartWork(); };
            _close.Click += delegate { Close(); };
            _closeTimer.Tick += delegate
            {
                // Decrements first, so starting from 20 the label reads 19 after one second and
                // the form closes on the twentieth tick.
                if (--_closeIn <= 0) { Close(); return; }
                _detail.Text = _closeIn + "초 뒤 자동으로 닫힙니다";
            };

            // 로그 파일이 열리지 않아도 업데이트 자체는 계속한다.
            try { _log = new StreamWriter(Path.Combine(updater.AppDir, "launcher.log"), false) { AutoFlush = true }; }
            catch (IOException) { /* 로그 파일을 만들 수 없는 폴더 */ }
            catch (UnauthorizedAccessException) { /* 쓰기 권한이 없는 폴더 */ }
            // Logging runs directly on the updater's thread; WriteLog serialises the writes
            // itself.
            _updater.Log = WriteLog;
            // Status text is marshalled to the UI thread because the updater calls this from its
            // background task.
            _updater.Status = text => Post(() =>
            {
                _status.Text = text;
            });
            _updater.Progress = (done, total) =>
            {
                long now = Environment.TickCount;
                // Drops a call when less than 100 ms have passed since the last posted one, unless
                // the total is unknown or the transfer is complete (done >= total), so the final
                // update always shows. For example, calls at 0, 40 and 120 ms post only at 0 and
                // 120.
                if (total > 0 && done < total && now - Interlocked.Read(ref _lastProgressTick) < 100) return;
                // Records the time of this post so that calls arriving within the next 100 ms are
                // skipped.
                Interlocked.Exchange(ref _lastProgressTick, now);
                Post(() => ShowProgress(done, total));
            };
        }

        private void ShowVersionInTitle()
        {
            string version = PatchApplier.ReadVersion(_updater.AppDir);
            // An empty version leaves only the game name as the title; a non-empty one is appended
            // after a dash.
            Text = version.Length > 0 ? "아이파이터 - " + version : "아이파이터";
        }

        private Button MakeButton(string text, int x)
        {
            // Buttons are created hidden and differ only in text and x position; all share the
            // same row, size and flat colouring.
            return new Button
            {
                Text = text,
                Bounds = new Rectangle(x, 136, 100, 28),
                Visible = false,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 52, 78),
                ForeColor = Color.White,
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Brings the window to the front, then starts the first run once the form is visible
            // and has a handle, which Post requires.
            Activate();
            StartWork();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Signals the running update to stop before the form is torn down; any UI update
            // posted afterwards is dropped by Post.
            _cancel.Cancel();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the log can overlap with a background write; WriteLog catches the
            // resulting ObjectDisposedException.
            if (disposing) { _closeTimer.Dispose(); _log?.Dispose(); }
            base.Dispose(disposing);
        }

        private void WriteLog(string line)
        {
            // The lock serialises lines coming from the updater thread and the UI thread; each
            // line is prefixed with the local time as HH:mm:ss.
            try { lock (_closeTimer) _log?.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + line); }
            catch (IOException) { /* 로그를 쓰지 못해도 업데이트는 계속한다 */ }
            catch (ObjectDisposedException) { /* 창을 닫는 사이에 로그 쓰기가 겹쳤다 */ }
        }

        // 백그라운드 스레드에서 UI 스레드로 화면 갱신을 넘긴다. 창이 닫혔으면 버린다.
        private void Post(Action action)
        {
            // BeginInvoke would throw without a handle, and after disposal the controls are gone,
            // so the update is discarded.
            if (IsDisposed || !IsHandleCreated) return;
            // BeginInvoke queues the action without waiting, so the background thread never blocks
            // on the UI; a handle destroyed in between raises exceptions that are swallowed here.
            try { BeginInvoke(action); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void StartWork()
        {
            // Ignores a second start while a run is in progress.
            if (_working) return;
            _working = true;
            // Stops any auto-close countdown and hides the notice buttons before returning to the
            // progress view.
            _closeTimer.Stop();
            _home.Visible = _retry.Visible = _close.Visible = false;
            _detail.Text = "";
            _bar.Visible = true;
            _bar.Style = ProgressBarStyle.Marquee;
            // The update runs on the thread pool; its continuation runs whether the task succeeded
            // or faulted and is posted back to the UI thread into Finish.
            Task.Run(() => _updater.Run(_cancel.Token)).ContinueWith(t => Post(() => Finish(t)));
        }

        // 전체 크기를 모르면 흐르는 막대를, 알면 진행률과 MB 단위 크기를 보인다.
        private void ShowProgress(long done, long total)
        {
            // Progress that was queued before the run ended is ignored once Finish has cleared
            // _working.
            if (!_working) return;
            if (total <= 0)
            {
                _bar.Style = ProgressBarStyle.Marquee;
                _detail.Text = "";
                return;
            }
            _bar.Style = ProgressBarStyle.Continuous;
            // Scales the progress to 0..1000 and clamps it; for example, 30 MB of 120 MB gives
            // 250. The product is computed in long, so large byte counts do not overflow.
            _bar.Value = (int)Math.Max(0, Math.Min(1000, done * 1000 / total));
            // Sizes are shown in whole MB by integer division, so 1.9 MB displays as 1.
            _detail.Text = (done / (1024 * 1024)) + " / " + (total / (1024 * 1024)) + " MB";
        }

        private void Finish(Task<UpdateResult> task)
        {
            _working = false;
            // A faulted run is logged with its innermost exception and turned into a Failed result
            // that carries that exception's message.
            if (task.IsFaulted)
            {
                WriteLog("error: " + task.Exception.GetBaseException());
            }
            UpdateResult result = task.IsFaulted
                ? new UpdateResult
                {
                    Outcome = Outcome.Failed,
                    Message = "패치를 설치하지 못했습니다.\n(" + task.Exception.GetBaseException().Message + ")",
                }
                : task.Result;

            WriteLog("result: " + result.Outcome);
            ShowVersionInTitle();
            // AlreadyRunning closes silently, LaunchGame starts the game, and Notice shows an
            // auto-closing message; any other outcome is treated as a failure and offers a retry.
            switch (result.Outcome)
            {
                case Outcome.AlreadyRunning:
                    Close();
                    break;
                case Outcome.LaunchGame:
                    // A launch error passed to the constructor takes precedence over starting the
                    // game and is shown as a non-failure notice.
                    if (_launchError != null) { ShowNotice(_launchError, false); break; }
                    if (StartGame()) Close();
                    else ShowNotice("게임을 실행하지 못했습니다.\n홈페이지에서 설치파일을 다시 받아 설치해 주세요.", true);
                    break;
                case Outcome.Notice:
                    // The constructor's launch error, if there is one, replaces the updater's
                    // message.
                    ShowNotice(_launchError ?? result.Message, false);
                    break;
                default:
                    ShowNotice(result.Message, true);
                    break;
            }
        }

        // 안내 화면: 실패면 다시 시도 버튼을 보이고, 아니면 자동 닫기 타이머를 켠다.
        private void ShowNotice(string message, bool failed)
        {
            _status.Text = message;
            _bar.Visible = false;
            _home.Visible = _close.Visible = true;
            // Retry appears only for failures; other notices start the countdown instead.
            _retry.Visible = failed;
            if (failed)
            {
                _detail.Text = "";
            }
            else
            {
                _closeIn = NoticeCloseSeconds;
                _detail.Text = _closeIn + "초 뒤 자동으로 닫힙니다";
                _closeTimer.Start();
            }
        }

        // 설치가 끝난 뒤 게임을 띄우고 실행 링크를 넘긴다.
        private bool StartGame()
        {
            try
            {
                // The game executable is started directly, without the shell, from the install
                // folder, which is also the working directory.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(_updater.AppDir, PatchApplier.GameExe))
                {
                    Arguments = "\"" + (_updater.LaunchUrl ?? "").Replace("\\", "%5C").Replace("\"", "%22") + "\" -launcher",
                    WorkingDirectory = _updater.AppDir,
                    UseShellExecute = false,
                };
                // The returned Process is disposed immediately; the launcher does not wait for the
                // game.
                using (Process.Start(psi)) { }
                return true;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is IOException || ex is InvalidOperationException)
            {
                // Expected start failures are logged and reported as false, so Finish shows the
                // reinstall notice.
                WriteLog("start game: " + ex.Message);
                return false;
            }
        }

        private void OpenHome()
        {
            try
            {
                // UseShellExecute lets the system open the URL in the default browser.
                using (Process.Start(new ProcessStartInfo(Updater.HomeUrl) { UseShellExecute = true })) { }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                WriteLog("open home: " + ex.Message);
            }
        }
    }
}
