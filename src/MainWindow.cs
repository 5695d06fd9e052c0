/*
 * Implements a one-window wizard that takes a Windows product key, installs it, activates it
 * online and reports the result. Typed or pasted text is regrouped on every change, and UpdateHint
 * decides whether the install button is enabled. The install button runs RunInstall and then
 * RunActivation. Both delegate the system work to Licensing on the thread pool, then drive the
 * three-step progress list and end in ShowSuccess, ShowNotYetActivated, ShowNotWindowsKey or
 * ShowError. Fields such as _key, _stage, _info, _error and _resultSummary hold the latest run so
 * CopyReport can build a support report from them. The _busy flag spans from BeginWork to
 * ShowResult or BackToInput; while it is set, the window refuses to close and the install button
 * stays disabled.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace WindowsKeyInstall
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shown in the window's version label and in the first line of the copied report.
        /// </summary>
        public const string AppVersion = "1.0.0";

        /// <summary>
        /// When true, the licensing query in Loaded and the panel fade in ShowPanel are skipped, so
        /// the Preview methods can show a screen without touching the system.
        /// </summary>
        private readonly bool _preview;
        /// <summary>
        /// Set by ApplyInfo and read by CopyReport for the system line; it stays null if the query
        /// never succeeds.
        /// </summary>
        private LicenseInfo _info;
        private string _key;            // 最後一次提交的金鑰（XXXXX-XXXXX-XXXXX-XXXXX-XXXXX）
        private string _stage;          // 輸出到回報用的步驟名稱
        private string _resultSummary;  // 輸出到回報的「結果」欄位
        /// <summary>
        /// Set only by ShowError; the other result screens clear it so a stale error code does not
        /// reach the report.
        /// </summary>
        private LicenseError _error;
        /// <summary>
        /// Set by SetBusy. While true, Closing is cancelled, the close button and install button
        /// are disabled, and OnInstallClick returns early.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Re-entrancy guard: OnKeyChanged rewrites KeyBox.Text, which raises TextChanged again,
        /// and this flag makes that nested call return at once.
        /// </summary>
        private bool _formatting;
        /// <summary>
        /// Handlers for the result screen's buttons, replaced by each ShowResult call; a null
        /// primary action makes the primary button copy the report instead.
        /// </summary>
        private Action _primaryAction;
        private Action _secondaryAction;

        /// <summary>
        /// Filled by BuildSteps and indexed 0 to 2 by SetStep, matching the three entries of
        /// StepTitles and StepDetails.
        /// </summary>
        private readonly Border[] _stepIcons = new Border[3];
        private readonly TextBlock[] _stepTitles = new TextBlock[3];
        private static readonly string[] StepTitles = { "安裝金鑰", "線上啟用", "確認啟用狀態" };
        private static readonly string[] StepDetails =
        {
            "把金鑰寫入 Windows",
            "連線到微軟啟用伺服器，約 10～30 秒",
            "讀取最新的啟用狀態",
        };

        private enum StepState { Pending, Running, Done, Failed }
        private enum Tone { Success, Warning, Error }

        /// <summary>
        /// The TextChanged handler is attached before initialText is assigned, so that assignment
        /// already goes through OnKeyChanged and gets grouped. If Extract finds no key in the text,
        /// the raw text is used and the hint reports its problems.
        /// </summary>
        public MainWindow(string initialText, bool preview)
        {
            _preview = preview;
            InitializeComponent();
            VersionText.Text = "v" + AppVersion;
            BuildSteps();
            DataObject.AddPastingHandler(KeyBox, OnKeyPaste);
            KeyBox.TextChanged += OnKeyChanged;
            KeyBox.GotKeyboardFocus += (s, e) => RefreshKeyBorder();
            KeyBox.LostKeyboardFocus += (s, e) => RefreshKeyBorder();
            if (!string.IsNullOrWhiteSpace(initialText))
            {
                string found = KeyFormat.Extract(initialText);
                KeyBox.Text = found != null ? found : initialText;
            }
            // Needed when no initial text was given, because TextChanged does not fire for an
            // empty box and the placeholder and hint would stay unset.
            UpdateHint();
            Closing += (s, e) => { if (_busy) e.Cancel = true; };
            Loaded += async (s, e) =>
            {
                KeyBox.Focus();
                KeyBox.CaretIndex = KeyBox.Text.Length;
                if (!_preview) await RefreshInfo();
            };
        }

        /// <summary>
        /// Each call parses a new brush from a hex string and freezes it, making it immutable so
        /// WPF can share it without change tracking.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        // ------------------------------------------------------------------
        // 狀態顯示
        // ------------------------------------------------------------------
        private async Task RefreshInfo()
        {
            // Licensing.Query runs on the thread pool, and the await resumes on the UI thread
            // before ApplyInfo touches controls. A failure leaves the rest of the status area as
            // it was and puts the exception message in the tooltip.
            try
            {
                LicenseInfo info = await Task.Run(() => Licensing.Query());
                ApplyInfo(info);
            }
            catch (Exception ex)
            {
                SysText.Text = "讀取失敗";
                SysText.ToolTip = ex.Message;
            }
        }

        /// <summary>
        /// Also called by RunActivation with the post-activation state, so the header shows what
        /// the system reports after the attempt.
        /// </summary>
        internal void ApplyInfo(LicenseInfo info)
        {
            _info = info;
            string name = info.Caption ?? "Windows";
            // Drops the 10-character "Microsoft " prefix for display only; the full caption stays
            // in the tooltip and in _info for the report.
            if (name.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(10);
            SysText.Text = name;
            SysText.ToolTip = info.Caption;
            VerText.Text = info.Version != null ? info.Version : "—";

            // With no key installed, the function returns early, so the status tooltip is not
            // refreshed in this branch.
            if (!info.HasKey)
            {
                StatusText.Text = "沒有金鑰";
                StatusText.Foreground = Brush("#A1A1AA");
                StatusDot.Fill = Brush("#52525B");
                CurKeyText.Text = "—";
                return;
            }
            StatusText.Text = Licensing.StatusShort(info.Status);
            StatusText.ToolTip = Licensing.StatusLong(info.Status);
            bool licensed = info.Status == 1;   // 1 = Licensed
            StatusText.Foreground = Brush(licensed ? "#4ADE80" : "#FBBF24");
            StatusDot.Fill = StatusText.Foreground;
            // Only the part returned as PartialKey is shown; the rest is masked with dots.
            CurKeyText.Text = "•••••-" + info.PartialKey;
        }

        // ------------------------------------------------------------------
        // 輸入欄
        // ------------------------------------------------------------------
        private void OnKeyChanged(object sender, TextChangedEventArgs e)
        {
            // Regroups the box's text on each change and keeps the caret after the same key
            // character it followed before.
            if (_formatting) return;
            string text = KeyBox.Text;

            // 維持游標位置：格式化前游標左邊有幾個金鑰字元，格式化後就停在第幾個金鑰字元之後
            int caret = KeyBox.CaretIndex;
            // Only the text left of the caret is counted. For example, typing "ABCDEF" with the
            // caret at 6 gives keysBefore = 6, whatever KeyChars would drop from the right side.
            int keysBefore = KeyFormat.KeyChars(text.Substring(0, Math.Min(caret, text.Length))).Length;

            string grouped = KeyFormat.Group(KeyFormat.KeyChars(text));
            // Assigning equal text is skipped, which also ends the change cycle once the text is
            // already in grouped form.
            if (grouped != text)
            {
                _formatting = true;
                KeyBox.Text = grouped;
                KeyBox.CaretIndex = CaretAfter(grouped, keysBefore);
                _formatting = false;
            }
            UpdateHint();
        }

        /// <summary>
        /// Returns the index just after the keyChars-th non-dash character. For "ABCDE-FG",
        /// keyChars 5 gives 5, just before the dash, and keyChars 6 gives 7, just after F. A count
        /// of zero gives 0, and a count larger than the text gives the end.
        /// </summary>
        private static int CaretAfter(string formatted, int keyChars)
        {
            if (keyChars <= 0) return 0;
            int seen = 0;
            for (int i = 0; i < formatted.Length; i++)
            {
                if (formatted[i] == '-') continue;
                seen++;
                if (seen == keyChars) return i + 1;
            }
            return formatted.Length;
        }

        /// <summary>
        /// When the clipboard holds a recognizable key, the default paste is cancelled and the
        /// whole box is replaced, not inserted at the caret. This way, surrounding text from a chat
        /// message never mixes with what was already typed.
        /// </summary>
        private void OnKeyPaste(object sender, DataObjectPastingEventArgs e)
        {
            string pasted = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            string found = KeyFormat.Extract(pasted);
            if (found == null) return;          // 剪貼簿沒有金鑰，就照一般貼上（讓「輸入有誤」的提示發揮作用）
            e.CancelCommand();
            SetKeyText(found);
        }

        /// <summary>
        /// The paste button, unlike Ctrl+V, falls back to the full clipboard text when no key is
        /// found, and OnKeyChanged and UpdateHint then regroup and judge it.
        /// </summary>
        private void OnPasteClick(object sender, RoutedEventArgs e)
        {
            string clip = null;
            try { clip = Clipboard.GetText(); }
            catch { /* 剪貼簿被其他程式鎖住就算了 */ }
            if (string.IsNullOrWhiteSpace(clip))
            {
                SetHint("!", "剪貼簿裡沒有文字。請先複製客服給你的金鑰，再按「貼上」。", "#FBBF24");
                return;
            }
            SetKeyText(KeyFormat.Extract(clip) ?? clip);
        }

        /// <summary>
        /// Focus and a caret at the end let the user keep typing or press Enter right after a
        /// paste.
        /// </summary>
        private void SetKeyText(string text)
        {
            KeyBox.Text = text;
            KeyBox.Focus();
            KeyBox.CaretIndex = KeyBox.Text.Length;
        }

        private void SetHint(string mark, string text, string color)
        {
            // A non-empty mark is separated from the text by two spaces; an empty mark shows the
            // text alone.
            HintText.Text = string.IsNullOrEmpty(mark) ? text : mark + "  " + text;
            HintText.Foreground = Brush(color);
        }

        private void RefreshKeyBorder()
        {
            bool hasBad = KeyFormat.BadChars(KeyBox.Text).Count > 0;
            // Priority: invalid characters give the red border even while focused, then the
            // focused accent, then the idle gray.
            KeyBoxBorder.BorderBrush = Brush(hasBad ? "#F87171" : KeyBox.IsKeyboardFocused ? "#EE4D2D" : "#3A3A42");
        }

        /// <summary>
        /// Decides the hint text, the placeholder and the install button's enabled state from the
        /// current box text. It is called on every text change and from SetBusy, so the button
        /// reflects both validity and _busy.
        /// </summary>
        private void UpdateHint()
        {
            // Only dashes are removed, so any other character counts toward the 25. For example,
            // "ABCDE-FGH" gives raw length 8 and the hint "8 / 25".
            string raw = KeyBox.Text.Replace("-", "");
            KeyPlaceholder.Visibility = KeyBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var bad = KeyFormat.BadChars(KeyBox.Text);
            bool ok = false;
            // The invalid-character check comes first, so a 25-character key containing a bad
            // character still leaves the button disabled.
            if (bad.Count > 0)
            {
                SetHint("✕", string.Join("、", bad) + " 打錯了：微軟金鑰不會出現 0 1 5 A E I L O S U Z，請對照原始金鑰。", "#F87171");
            }
            else if (raw.Length == 25)
            {
                SetHint("✓", "格式正確，按下「安裝並啟用」開始。", "#4ADE80");
                ok = true;
            }
            else if (raw.Length == 0)
            {
                SetHint("", "可以直接貼上客服給你的金鑰；大小寫、空格、破折號都會自動整理。", "#8B8B95");
            }
            else
            {
                SetHint("", string.Format("已輸入 {0} / 25 個字", raw.Length), "#8B8B95");
            }
            RefreshKeyBorder();
            InstallButton.IsEnabled = ok && !_busy;
        }

        private async void OnInstallClick(object sender, RoutedEventArgs e)
        {
            // Repeats the enabled checks so the handler starts nothing while a run is in progress
            // or another panel is showing.
            if (_busy || InputPanel.Visibility != Visibility.Visible || !InstallButton.IsEnabled) return;
            _key = KeyBox.Text;
            await RunInstall();
        }

        // ------------------------------------------------------------------
        // 兩個動作（安裝 / 啟用）
        // ------------------------------------------------------------------
        private async Task RunInstall()
        {
            // A failure here marks only step 0 as failed and stops before activation. The error is
            // explained with keyInstalled = false, so a network retry reruns the install.
            BeginWork(0);
            _stage = "安裝金鑰";
            try
            {
                await Task.Run(() => Licensing.InstallKey(_key));
            }
            catch (Exception ex)
            {
                SetStep(0, StepState.Failed);
                ShowError(Licensing.Explain(Licensing.GetHResult(ex), false, false), false);
                return;
            }
            await RunActivation();
        }

        /// <summary>
        /// Activation is checked against the key that was just installed. If the key text has the
        /// five-group form noted on _key, index 24 starts the last group, so expectedEnd is its
        /// final five characters. These are then compared with the PartialKey the system reports.
        /// </summary>
        private async Task RunActivation()
        {
            BeginWork(1);
            _stage = "線上啟用";
            string expectedEnd = _key.Substring(24);
            ActivationOutcome outcome;
            try
            {
                outcome = await Task.Run(() => Licensing.ActivateInstalledKey(expectedEnd));
            }
            catch (Exception ex)
            {
                SetStep(1, StepState.Failed);
                ShowError(Licensing.Explain(Licensing.GetHResult(ex), true, false), true);
                return;
            }

            // The header is refreshed before the outcome is judged, so even failure screens sit
            // under the current system state.
            if (outcome.After != null) ApplyInfo(outcome.After);

            if (outcome.NotWindowsKey)
            {
                SetStep(1, StepState.Failed);
                ShowNotWindowsKey(outcome.OtherProductName);
                return;
            }
            if (outcome.Error != null)
            {
                SetStep(1, StepState.Failed);
                ShowError(Licensing.Explain(Licensing.GetHResult(outcome.Error), true, outcome.KmsKey), true);
                return;
            }

            // Step 2 only animates; its status was already read as outcome.After. The 500 ms and
            // 300 ms pauses let the user see each step complete.
            SetStep(1, StepState.Done);
            SetStep(2, StepState.Running);
            await Task.Delay(500);
            SetStep(2, StepState.Done);
            await Task.Delay(300);

            // Success requires all three conditions. A licensed system still shows the warning
            // screen if its partial key is not the one just entered, or if no state could be read.
            if (outcome.After != null && outcome.After.Status == 1 && outcome.After.PartialKey == expectedEnd)
                ShowSuccess();
            else
                ShowNotYetActivated(outcome.After);
        }

        /// <summary>
        /// Steps before firstStep are shown as done, firstStep as running, and later ones as
        /// pending. For example, firstStep 1 gives Done, Running, Pending.
        /// </summary>
        private void BeginWork(int firstStep)
        {
            SetBusy(true);
            ProgressKey.Text = _key;
            for (int i = 0; i < 3; i++)
                SetStep(i, i < firstStep ? StepState.Done : i == firstStep ? StepState.Running : StepState.Pending);
            ShowPanel(ProgressPanel);
        }

        /// <summary>
        /// Called with true only by BeginWork; every result screen and BackToInput call it with
        /// false.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            CloseButton.IsEnabled = !busy;
            UpdateHint();
        }

        // ------------------------------------------------------------------
        // 進度列（以程式建構，避免 XAML 太冗長）
        // ------------------------------------------------------------------
        private void BuildSteps()
        {
            // Builds three rows, each with a 30×30 icon border in an auto-width column and a title
            // and detail text beside it. Only the first row has no top margin. The icon borders
            // and titles are kept for SetStep.
            for (int i = 0; i < 3; i++)
            {
                var row = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 16, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());

                var icon = new Border { Width = 30, Height = 30, VerticalAlignment = VerticalAlignment.Top };
                var textPanel = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
                var title = new TextBlock { Text = StepTitles[i], FontSize = 15.5, FontWeight = FontWeights.SemiBold };
                textPanel.Children.Add(title);
                textPanel.Children.Add(new TextBlock
                {
                    Text = StepDetails[i], FontSize = 13, Foreground = Brush("#8B8B95"), Margin = new Thickness(0, 3, 0, 0)
                });
                Grid.SetColumn(textPanel, 1);
                row.Children.Add(icon);
                row.Children.Add(textPanel);
                StepList.Children.Add(row);

                _stepIcons[i] = icon;
                _stepTitles[i] = title;
            }
        }

        /// <summary>
        /// Replacing the icon's child discards the previous glyph, and with it any spinning
        /// animation from the Running state.
        /// </summary>
        private void SetStep(int i, StepState state)
        {
            _stepIcons[i].Child = StepGlyph(state);
            _stepTitles[i].Foreground = state == StepState.Pending ? Brush("#71717A") : Brush("#F4F4F5");
        }

        private static FrameworkElement StepGlyph(StepState state)
        {
            // Each state draws a circle sized to fit the 30×30 box. Running adds a quarter arc,
            // Done adds a check mark, and Failed adds a cross.
            var g = new Grid { Width = 30, Height = 30 };
            switch (state)
            {
                case StepState.Pending:
                    g.Children.Add(new Ellipse { Width = 22, Height = 22, Stroke = Brush("#45454D"), StrokeThickness = 2 });
                    break;
                case StepState.Running:
                    g.Children.Add(new Ellipse { Width = 24, Height = 24, Stroke = Brush("#3B2A25"), StrokeThickness = 3 });
                    // The arc runs from (15,3) to (27,15) on a 12-unit radius around the box
                    // center. RenderTransformOrigin 0.5,0.5 makes it spin around that center.
                    var arc = new Path
                    {
                        Data = Geometry.Parse("M 15,3 A 12,12 0 0 1 27,15"),
                        Stroke = Brush("#FF7A45"), StrokeThickness = 3,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        Width = 30, Height = 30, RenderTransformOrigin = new Point(0.5, 0.5)
                    };
                    var rotate = new RotateTransform();
                    arc.RenderTransform = rotate;
                    // One full turn every 0.9 s, repeated until the glyph is replaced. The frame
                    // rate is capped at 30 to limit redraw work.
                    var turn = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever };
                    Timeline.SetDesiredFrameRate(turn, 30);
                    rotate.BeginAnimation(RotateTransform.AngleProperty, turn);
                    g.Children.Add(arc);
                    break;
                case StepState.Done:
                    g.Children.Add(new Ellipse { Width = 26, Height = 26, Fill = Brush("#22C55E") });
                    g.Children.Add(GlyphPath("M 9.5,15.5 L 13.3,19.2 L 20.5,11.2", Brushes.White, 2.4));
                    break;
                case StepState.Failed:
                    g.Children.Add(new Ellipse { Width = 26, Height = 26, Fill = Brush("#EF4444") });
                    g.Children.Add(GlyphPath("M 11,11 L 19,19 M 19,11 L 11,19", Brushes.White, 2.4));
                    break;
            }
            return g;
        }

        private static Path GlyphPath(string data, Brush stroke, double thickness)
        {
            return new Path
            {
                Data = Geometry.Parse(data), Stroke = stroke, StrokeThickness = thickness,
                Width = 30, Height = 30, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
            };
        }

        // ------------------------------------------------------------------
        // 結果畫面
        // ------------------------------------------------------------------
        private void ShowSuccess()
        {
            // Clears _error and sets a summary so a later report describes success rather than an
            // earlier failure.
            _error = null;
            _resultSummary = "已啟用";
            ShowResult(Tone.Success, "Windows 已成功啟用", SysText.Text + " 已經啟用完成，可以關閉這個視窗了。\n金鑰末五碼：" + _key.Substring(24),
                null, "完成", Close, null, null, false);
        }

        private void ShowNotYetActivated(LicenseInfo after)
        {
            _error = null;
            // When no post-activation state was read, the status is shown and reported as unknown
            // instead of failing on null.
            string status = after != null ? Licensing.StatusLong(after.Status) : "未知";
            _resultSummary = "啟用後狀態：" + status;
            ShowResult(Tone.Warning, "啟用指令已送出，但還沒顯示已啟用",
                "目前狀態是「" + status + "」。請稍等幾分鐘後到「設定 → 系統 → 啟用」查看；如果還是沒有啟用，請按「複製錯誤資訊」貼給蝦皮聊聊客服。",
                null, "打開啟用設定", OpenActivationSettings, "完成", Close, true);
        }

        private void ShowNotWindowsKey(string productName)
        {
            _error = null;
            // Whether a product name was returned decides the message: a named product means the
            // key belongs elsewhere, and no name means no matching license was found.
            _resultSummary = "不是 Windows 金鑰：" + (productName ?? "找不到對應授權");
            string body = productName != null
                ? "系統顯示這把金鑰屬於「" + productName + "」。請確認拿到的是 Windows 的金鑰。"
                : "金鑰裝好了，但系統裡找不到它對應的 Windows 授權。請按「複製錯誤資訊」貼給蝦皮聊聊客服。";
            ShowResult(Tone.Error, "這不是 Windows 的金鑰", body, null, "重新輸入", BackToInput, null, null, true);
        }

        /// <summary>
        /// Maps err.Kind to a screen. Invalid offers re-entry, Edition adds the activation settings
        /// page, and Network offers a retry. Other kinds make the primary button copy the report,
        /// with the separate copy button hidden.
        /// </summary>
        private void ShowError(LicenseError err, bool keyInstalled)
        {
            _error = err;
            _resultSummary = null;
            string code = "錯誤代碼 " + err.Code + (err.SystemText != null ? "\n" + err.SystemText : "");
            switch (err.Kind)
            {
                case ErrorKind.Invalid:
                    ShowResult(Tone.Error, err.Title, err.Body, code, "重新輸入", BackToInput, null, null, true);
                    break;
                case ErrorKind.Edition:
                    ShowResult(Tone.Warning, err.Title, err.Body, code,
                        "打開啟用設定", OpenActivationSettings, "重新輸入", BackToInput, true);
                    break;
                case ErrorKind.Network:
                    // Retries from the step that failed: a key already installed only needs
                    // activation again, otherwise the whole install reruns.
                    Action retry = keyInstalled
                        ? (Action)(async () => await RunActivation())
                        : (Action)(async () => await RunInstall());
                    ShowResult(Tone.Warning, err.Title, err.Body, code, "再試一次", retry, "重新輸入", BackToInput, true);
                    break;
                default:
                    ShowResult(Tone.Error, err.Title, err.Body, code, "複製錯誤資訊", null, "重新輸入", BackToInput, false);
                    break;
            }
        }

        /// <summary>
        /// Shared builder for all result screens. It ends busy mode, sets the icon tone, the title,
        /// the body and an optional code box, and stores the button actions. A null secondary label
        /// hides that button, and focus goes to the primary button so Enter triggers it.
        /// </summary>
        private void ShowResult(Tone tone, string title, string body, string code, string primary,
                                Action primaryAction, string secondary, Action secondaryAction, bool showCopy)
        {
            SetBusy(false);
            switch (tone)
            {
                case Tone.Success:
                    ResultIcon.Background = Brush("#173A27");
                    ResultGlyph.Stroke = Brush("#4ADE80");
                    ResultGlyph.Data = Geometry.Parse("M 0,10 L 7.5,17.5 L 22,2");
                    break;
                case Tone.Warning:
                    ResultIcon.Background = Brush("#3A2D12");
                    ResultGlyph.Stroke = Brush("#FBBF24");
                    ResultGlyph.Data = Geometry.Parse("M 2,0 L 2,13 M 2,20 L 2,20.2");
                    break;
                default:
                    ResultIcon.Background = Brush("#3D1D1D");
                    ResultGlyph.Stroke = Brush("#F87171");
                    ResultGlyph.Data = Geometry.Parse("M 0,0 L 16,16 M 16,0 L 0,16");
                    break;
            }
            ResultTitle.Text = title;
            ResultBody.Text = body;
            ResultCodeBox.Visibility = code != null ? Visibility.Visible : Visibility.Collapsed;
            ResultCode.Text = code ?? "";
            ResultPrimary.Content = primary;
            _primaryAction = primaryAction;
            ResultSecondary.Content = secondary;
            ResultSecondary.Visibility = secondary != null ? Visibility.Visible : Visibility.Collapsed;
            _secondaryAction = secondaryAction;
            // Resets the copy button's label, which CopyReport may have changed on a previous
            // screen.
            CopyButton.Content = "複製錯誤資訊";
            CopyButton.Visibility = showCopy ? Visibility.Visible : Visibility.Collapsed;
            ShowPanel(ResultPanel);
            ResultPrimary.Focus();
        }

        private void OnResultPrimaryClick(object sender, RoutedEventArgs e)
        {
            // A null action means the primary button itself is the copy button, as in ShowError's
            // default case.
            if (_primaryAction != null) _primaryAction();
            else CopyReport(ResultPrimary);
        }

        private void OnResultSecondaryClick(object sender, RoutedEventArgs e)
        {
            if (_secondaryAction != null) _secondaryAction();
        }

        private void OnCopyClick(object sender, RoutedEventArgs e)
        {
            CopyReport((Button)sender);
        }

        /// <summary>
        /// Collects only the facts known so far, skipping null fields, into a plain-text report and
        /// puts it on the clipboard. The button's label then confirms or reports failure for 2.5 s.
        /// </summary>
        private void CopyReport(Button source)
        {
            var sb = new StringBuilder();
            sb.AppendLine("【Windows 產品金鑰安裝工具 v" + AppVersion + "】");
            if (_info != null) sb.AppendLine("系統：" + _info.Caption + "（" + _info.Version + "）");
            if (_key != null) sb.AppendLine("金鑰：" + _key);
            if (_stage != null) sb.AppendLine("步驟：" + _stage);
            if (_error != null)
            {
                sb.AppendLine("錯誤代碼：" + _error.Code);
                if (_error.SystemText != null) sb.AppendLine("系統說明：" + _error.SystemText);
            }
            if (_resultSummary != null) sb.AppendLine("結果：" + _resultSummary);

            bool done = false;
            // Up to five attempts with 60 ms pauses, on the UI thread, so a locked clipboard can
            // hold the window for about 300 ms at most.
            for (int i = 0; i < 5 && !done; i++)
            {
                try { Clipboard.SetText(sb.ToString()); done = true; }
                catch { Thread.Sleep(60); }        // 剪貼簿偶爾被其他程式佔住，短暫重試
            }
            // The original label is kept in Tag until it is restored, so a second click within
            // 2.5 s does not take the copied message for the label. Each timer stops itself.
            if (source.Tag == null) source.Tag = source.Content;
            object original = source.Tag;
            source.Content = done ? "✓ 已複製，可以貼到聊聊" : "複製失敗，請拍照";
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            timer.Tick += (s, a) => { timer.Stop(); source.Content = original; source.Tag = null; };
            timer.Start();
        }

        // ------------------------------------------------------------------
        // 版面切換
        // ------------------------------------------------------------------
        private void BackToInput()
        {
            // Selecting all lets the next paste or keystroke replace the old key outright.
            SetBusy(false);
            ShowPanel(InputPanel);
            KeyBox.Focus();
            KeyBox.SelectAll();
        }

        private static void OpenActivationSettings()
        {
            // Opens the Windows activation page through the ms-settings URI, which needs shell
            // execute. Any failure to launch is ignored.
            try { Process.Start(new ProcessStartInfo("ms-settings:activation") { UseShellExecute = true }); }
            catch { /* 找不到設定頁就略過 */ }
        }

        /// <summary>
        /// Exactly one of the three panels is visible after each call, and the newly shown one
        /// fades in over 180 ms.
        /// </summary>
        private void ShowPanel(Border panel)
        {
            foreach (Border p in new[] { InputPanel, ProgressPanel, ResultPanel })
                p.Visibility = (p == panel) ? Visibility.Visible : Visibility.Collapsed;
            if (!_preview)
                panel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }

        // ------------------------------------------------------------------
        // 視窗框架
        // ------------------------------------------------------------------
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// The window handle exists only once the source is initialized, which is why the corner
        /// preference is applied here. The native call's return value is not checked.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                int rounded = 2;                        // DWMWCP_ROUND
                DwmSetWindowAttribute(hwnd, 33, ref rounded, sizeof(int));   // DWMWA_WINDOW_CORNER_PREFERENCE
            }
            catch { /* Windows 11 以前沒有這個屬性 */ }
        }

        /// <summary>
        /// These handlers back custom title-bar buttons; the close button is disabled while busy,
        /// and Closing also refuses while busy.
        /// </summary>
        private void OnMinimizeClick(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void OnCloseClick(object sender, RoutedEventArgs e)    { Close(); }

        // ------------------------------------------------------------------
        // 預覽用：直接在畫面上顯示某個狀態
        // ------------------------------------------------------------------
        internal void PreviewKey(string text) { KeyBox.Text = text; }

        /// <summary>
        /// Shows the progress screen as during activation, without running any licensing call.
        /// </summary>
        internal void PreviewProgress(string key)
        {
            _key = key;
            BeginWork(1);
        }

        internal void PreviewSuccess(string key)
        {
            _key = key;
            ShowSuccess();
        }

        /// <summary>
        /// Builds the error from a raw code the same way a real failure does, so each error screen
        /// can be inspected.
        /// </summary>
        internal void PreviewError(string key, int hr, bool keyInstalled, bool kmsKey)
        {
            _key = key;
            ShowError(Licensing.Explain(hr, keyInstalled, kmsKey), keyInstalled);
        }
    }
}
