/*
 * Drives the window's self-update button and its density-aware layout from one shared state
 * object. A button press or a timer tick leads into RunUpdate, which applies a staged release or
 * else checks for one and then prepares it. Progress goes to a note label through a reporter that
 * drops reports from any superseded run. updateOperation marks a run in progress, and the token
 * source lets CancelUpdate stop it. FitLayout picks a scale, rebuilds fonts and control scales
 * through ApplyScale, and then stacks the header and three cards in LayoutPage, with Scaled
 * converting design pixels throughout.
 */
namespace NORRORIO.VPN;

internal sealed partial class MainWindow : Form
{
    private sealed partial class PageScope
    {
        public VpnButton update = null!;
        /// <summary>
        /// Release already prepared under updateRoot, re-read by ShowUpdateLine; while set, the
        /// button offers a restart and AutoUpdateTick skips automatic checks.
        /// </summary>
        public VpnRelease? stagedUpdate;
        public string updateRoot = null!;
        public Label updateNote = null!;
        /// <summary>
        /// Identity of the running update, null when idle; each run makes a new object, and
        /// reporters and continuations compare against it by reference so a replaced or cancelled
        /// run's late callbacks change nothing.
        /// </summary>
        public object? updateOperation;
        public CancellationTokenSource? updateCancellation;
        /// <summary>
        /// Environment.TickCount64 milliseconds at the start of the current phase, passed with
        /// every progress report.
        /// </summary>
        public long updateBegan;
        public VpnCheckBox autoUpdate = null!;
        /// <summary>
        /// UTC time before which AutoUpdateTick does nothing.
        /// </summary>
        public DateTime nextAutoCheck;
        /// <summary>
        /// Factor used by Scaled; appliedScale below records the factor fonts were last rebuilt
        /// for, so repeating a scale skips the rebuild.
        /// </summary>
        public float layoutScale;
        /// <summary>
        /// Fonts created by ApplyScale and owned here; they are disposed when replaced or by
        /// DisposeFonts.
        /// </summary>
        public List<Font> fittedFonts = null!;
        public float appliedScale;
        /// <summary>
        /// Each control with its design pixel size and weight, from which its font is rebuilt at
        /// every new scale.
        /// </summary>
        public (Control Owner, int Size, bool Bold)[] scalableFonts = null!;
        public VpnBrandHeader header = null!;
        public VpnCard connection = null!, serverCard = null!, credentials = null!;
        public VpnButton signIn = null!;
        public Label overline = null!;
        public VpnSignal signal = null!;
        public Label elapsed = null!, explanation = null!, modeHint = null!, accountNote = null!;
        public Label serverLabel = null!, serverNote = null!, accountName = null!;
        public LinkLabel cabinet = null!, forget = null!;
        public Label note = null!;
        /// <summary>
        /// Guards FitLayout against being entered again while it runs, for example from events
        /// raised by the size changes it makes.
        /// </summary>
        public bool layingOut;
        /// <summary>
        /// When false, FitLayout only lays the page out to the canvas width and leaves the window
        /// size alone.
        /// </summary>
        public bool fitWindow;
        public Panel canvas = null!;
        /// <summary>
        /// When true, the next fit ignores the current client height so the window takes its
        /// content or minimum height; cleared after one fit.
        /// </summary>
        public bool initialFit;
        public Label routeNote = null!;
        public Panel exceptionsHost = null!, settingsHost = null!;
        public RoutingEditor exceptionsPage = null!;
        public SettingsWindow settingsPage = null!;
        public LinkLabel licenses = null!;
        public ConstructorScope scope = null!;
        public Action resetScaleHandler = null!;

        public PageScope()
        {
        }

        /// <summary>
        /// The text alone sets the look: "Перезапустить" makes the button primary, "Отменить" shows
        /// the close symbol and anything else the refresh symbol; the three known labels get longer
        /// accessible names, while others such as "Повторить" use the text itself.
        /// </summary>
        internal void SetUpdateAction(string text)
        {
            update.Primary = text == "Перезапустить";
            update.Symbol = text == "Отменить" ? VpnActionSymbol.Close : VpnActionSymbol.Refresh;
            update.Text = text;
            update.AccessibleName = text switch
            {
                "Обновить" => "Обновить NORRORIO VPN",
                "Отменить" => "Отменить обновление",
                "Перезапустить" => "Перезапустить NORRORIO VPN",
                _ => text,
            };
            update.Invalidate();
        }

        internal void ShowUpdateLine(string line, bool retry = false)
        {
            // Re-reading the staged release on every call keeps the button in step with what is on
            // disk: a staged release always wins as a restart, otherwise retry picks "Повторить"
            // over "Обновить".
            stagedUpdate = VpnUpdater.Prepared(updateRoot);
            SetUpdateAction(stagedUpdate != null ? "Перезапустить" : retry ? "Повторить" : "Обновить");
            // With retry set, the given line is shown even when a release is staged.
            updateNote.Text = stagedUpdate != null && !retry ? VpnUpdater.PreparedLine(stagedUpdate) : line;
        }

        /// <summary>
        /// Returns a progress callback bound to one operation, so reports arriving after the run
        /// was cancelled, finished or replaced are dropped instead of overwriting the note.
        /// </summary>
        internal Action<string> UpdateReporter(object operation)
        {
            return x =>
        {
            if (!ReferenceEquals(updateOperation, operation))
            {
                return;
            }

            VpnUpdateState state = new() { Operation = operation, Status = x, Began = updateBegan };
            updateNote.Text = VpnUpdater.DisplayLine(state);
        };
        }

        /// <summary>
        /// Single entry for manual and automatic updates that returns at once while another run
        /// holds updateOperation. It applies a staged release if there is one, otherwise checks and
        /// then prepares what it found. After each await it compares updateOperation with its own
        /// object, and if another run or a cancel took over it cleans up its release and leaves the
        /// window alone. automaticPass only changes the wording shown for a stored error.
        /// </summary>
        internal async Task RunUpdate(bool automaticPass)
        {
            if (updateOperation != null)
            {
                return;
            }

            try
            {
                if (stagedUpdate != null)
                {
                    VpnReleaseApplication applied = VpnUpdater.Apply(updateRoot, stagedUpdate);
                    // Pending keeps the restart button and only changes the note; otherwise the
                    // button returns to "Обновить" and the next scheduled check moves a full
                    // interval out.
                    if (applied == VpnReleaseApplication.Pending)
                    {
                        updateNote.Text = "Готово после закрытия NORRORIO VPN";
                        return;
                    }
                    SetUpdateAction("Обновить");
                    updateNote.Text = VpnUpdater.ErrorText(applied);
                    nextAutoCheck = DateTime.UtcNow + AutoUpdate.Every;
                    return;
                }

                VpnUpdateState current = VpnUpdater.Load(updateRoot);
                // A stored error ends the run before any network work and shows the retry button;
                // automatic passes show a generic line instead of the stored status.
                if (current.Kind == VpnUpdateKind.Error)
                {
                    ShowUpdateLine(automaticPass ? "Обновление уже требует повторения" : current.Status, true);
                    return;
                }

                // The previous token source is disposed before being replaced, and a fresh object
                // becomes this run's identity.
                updateCancellation?.Dispose();
                updateCancellation = new CancellationTokenSource();
                CancellationToken cancellation = updateCancellation.Token;
                object operation = new();
                updateOperation = operation;
                updateBegan = Environment.TickCount64;
                SetUpdateAction("Отменить");
                updateNote.Text = "Проверяем обновления";

                // The check is started without awaiting so its task can be stored as Target in the
                // persisted Checking state, but only while that state still belongs to this
                // operation.
                Task<VpnRelease?> check = VpnUpdater.Check(updateRoot, UpdateReporter(operation), cancellation);
                VpnUpdateState checking = VpnUpdater.Load(updateRoot);
                if (checking.Kind == VpnUpdateKind.Checking && checking.Operation == operation)
                {
                    WriteState(updateRoot, checking with { Target = check });
                }
                VpnRelease? release = await check;
                if (updateOperation != operation)
                {
                    release?.Cleanup();
                    return;
                }
                VpnUpdateState @checked = VpnUpdater.Load(updateRoot);
                // If the persisted state no longer says this operation is checking, something else
                // changed it; the run gives up its hold and shows a line matching that state's
                // kind, and ShowUpdateLine still turns the button into a restart when it finds a
                // staged release.
                if (@checked.Kind != VpnUpdateKind.Checking || @checked.Operation != operation)
                {
                    updateOperation = null;
                    updateCancellation?.Dispose();
                    updateCancellation = null;
                    release?.Cleanup();
                    ShowUpdateLine(@checked.Kind switch
                    {
                        VpnUpdateKind.Available => "Доступно обновление",
                        VpnUpdateKind.Downloading => "Готово после закрытия NORRORIO VPN",
                        VpnUpdateKind.Ready => "Готово после закрытия NORRORIO VPN",
                        VpnUpdateKind.Error => "Проверка обновления прервана",
                        _ => "NORRORIO VPN актуален",
                    });
                    return;
                }
                VpnUpdateState resumed = release is VpnRelease owned && VpnUpdater.CacheOwnedBy(owned, updateRoot)
                    ? VpnUpdateState.Create(VpnUpdateKind.Downloading, "Сетевой адрес обновился", operation)
                    : VpnUpdateState.Create(release == null ? VpnUpdateKind.Current : VpnUpdateKind.Available, release == null ? "NORRORIO VPN актуален" : "Доступно обновление", operation);
                // Records the check's result under updateRoot before any download starts.
                WriteState(updateRoot, resumed);

                // The check's token source is finished with; a new one is created only when there
                // is something to download, so a later cancel targets the download.
                updateCancellation?.Dispose();
                updateCancellation = null;
                // Nothing newer was found: the run ends and the next automatic check is a full
                // interval away.
                if (release == null)
                {
                    updateOperation = null;
                    SetUpdateAction("Обновить");
                    updateNote.Text = "NORRORIO VPN актуален";
                    nextAutoCheck = DateTime.UtcNow + AutoUpdate.Every;
                    return;
                }

                // The download keeps the same operation identity so the reporter and the checks
                // below still match, but restarts updateBegan so elapsed time counts from the
                // download's start.
                updateCancellation = new CancellationTokenSource();
                cancellation = updateCancellation.Token;
                updateBegan = Environment.TickCount64;
                SetUpdateAction("Отменить");
                VpnRelease result = await VpnUpdater.Prepare(updateRoot, release, UpdateReporter(operation), cancellation);
                if (updateOperation != operation)
                {
                    result.Cleanup();
                    return;
                }
                updateOperation = null;
                updateCancellation.Dispose();
                updateCancellation = null;
                // The final line comes from the persisted state: an Error is rendered through
                // DisplayLine, otherwise ShowUpdateLine normally finds the prepared release and
                // shows its line.
                ShowUpdateLine(VpnUpdater.Load(updateRoot).Kind == VpnUpdateKind.Error ? VpnUpdater.DisplayLine(VpnUpdater.Load(updateRoot)) : "Готово после закрытия NORRORIO VPN");
            }
            catch (OperationCanceledException)
            {
                if (updateOperation is not VpnDownload)
                {
                    updateOperation = null;
                    updateCancellation?.Dispose();
                    updateCancellation = null;
                    ShowUpdateLine("Обновление отменено");
                    return;
                }
                // The persisted update is settled through Finish before the line changes; if that
                // throws, the button goes back to "Обновить" with a message asking to close the
                // window and check again.
                updateNote.Text = "Проверим обновление при следующем запуске";
                try
                {
                    VpnReleaseApplication outcome = await VpnUpdater.Finish(updateRoot);
                    if (updateOperation is not VpnDownload)
                    {
                        ShowUpdateLine(VpnUpdater.ErrorText(outcome));
                    }
                }
                catch
                {
                    if (updateOperation is not VpnDownload)
                    {
                        SetUpdateAction("Обновить");
                        updateNote.Text = "Не удалось остановить обновление. Закройте NORRORIO VPN и проверьте снова.";
                    }
                }
                finally
                {
                    if (ReferenceEquals(updateOperation, updateCancellation?.Token.WaitHandle))
                    {
                        updateOperation = null;
                        updateCancellation.Dispose();
                        updateCancellation = null;
                    }
                }
            }
            catch
            {
                // Any other failure releases the run completely so the next click or tick can
                // start over.
                updateOperation = null;
                updateCancellation?.Dispose();
                updateCancellation = null;
                ShowUpdateLine("Не удалось завершить обновление");
            }
        }

        internal void AutoUpdateChanged(object? sender, EventArgs e)
        {
            // Exceptions from saving the preference are ignored, so the checkbox still changes for
            // this session.
            try
            {
                AutoUpdate.Set(updateRoot, autoUpdate.Checked);
            }
            catch
            {
            }
            // The line is refreshed only when idle so running progress text is not replaced.
            if (updateOperation == null)
            {
                ShowUpdateLine(AutoUpdate.Line(updateRoot, VpnPreferences.Read()));
            }
            // Pulling the next check two seconds out lets a change take effect almost at once; the
            // tick still reads Checked before running.
            nextAutoCheck = DateTime.UtcNow.AddSeconds(2);
        }

        internal async void AutoUpdateTick(object? sender, EventArgs e)
        {
            // Skips while a run is active, a release is staged, scope.window.busy is set, or the
            // scheduled time has not come.
            if (updateOperation != null || stagedUpdate != null || scope.window.busy || DateTime.UtcNow < nextAutoCheck)
            {
                return;
            }
            if (!autoUpdate.Checked)
            {
                // While disabled, the setting is looked at again once a minute.
                nextAutoCheck = DateTime.UtcNow.AddMinutes(1);
                return;
            }
            // The schedule moves before awaiting, so a run that returns early still waits a full
            // interval before the next try.
            nextAutoCheck = DateTime.UtcNow + AutoUpdate.Every;
            await RunUpdate(true);
        }

        internal async void CancelUpdate(object? sender, EventArgs e)
        {
            // Signals the current token, then polls every 25 ms until RunUpdate has disposed and
            // cleared or replaced the source.
            updateCancellation?.Cancel();
            while (updateCancellation is { IsCancellationRequested: true })
            {
                await Task.Delay(25);
            }
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default: at 1.25, 14 becomes 17.5 and rounds to 18,
        /// while 10 becomes 12.5 and rounds to 12.
        /// </summary>
        internal int Scaled(int value)
        {
            return (int)Math.Round(value * layoutScale);
        }

        internal void DisposeFonts(object? sender, EventArgs e)
        {
            // Disposes every font ApplyScale created that is still held in fittedFonts.
            foreach (Font font in fittedFonts)
            {
                font.Dispose();
            }
        }

        /// <summary>
        /// layoutScale is always updated; fonts are rebuilt only when the scale differs from the
        /// last applied one. New fonts are assigned before the old ones are disposed, so no control
        /// ever holds a disposed font. Sizes are pixels with a floor of 1, and list rows follow the
        /// scale, for example 38 at 1.5 gives 57.
        /// </summary>
        internal void ApplyScale(float scale)
        {
            layoutScale = scale;
            if (appliedScale == scale)
            {
                return;
            }
            appliedScale = scale;
            Font[] previous = fittedFonts.ToArray();
            fittedFonts.Clear();
            foreach ((Control owner, int size, bool bold) in scalableFonts)
            {
                Font scaled = VpnTheme.Font(Math.Max(1, Scaled(size)), bold, GraphicsUnit.Pixel);
                owner.Font = scaled;
                fittedFonts.Add(scaled);
            }
            foreach (Font font in previous)
            {
                font.Dispose();
            }
            header.RenderScale = connection.RenderScale = serverCard.RenderScale = credentials.RenderScale = scale;
            scope.window.connect.RenderScale = scope.window.speed.RenderScale = signIn.RenderScale = scope.window.servers.RenderScale = scale;
            scope.window.servers.ItemHeight = Math.Max(1, Scaled(38));
            scope.window.navigation?.SetDisplayScale(scale);
        }

        /// <summary>
        /// Stacks the header and the cards top to bottom; children are placed relative to their
        /// card, starting at pad. Returns the last card's bottom plus 10 scaled pixels, which
        /// FitLayout treats as content height. At scale 1 and pageWidth 440: margin 14, width 412,
        /// pad 12, inner 388.
        /// </summary>
        internal int LayoutPage(int pageWidth)
        {
            int margin = Scaled(14);
            int gap = Scaled(10);
            int pad = Scaled(12);
            // The floor keeps inner at least Scaled(24) on very narrow pages.
            int width = Math.Max(pad * 2 + Scaled(24), pageWidth - margin * 2);
            int x = margin;
            int y = margin;
            int inner = width - pad * 2;
            header.SetBounds(x, y, width, Scaled(56));

            PlaceLabel(overline, pad, 18, ref inner, ref pad);

            int signalSize = Scaled(8);
            int signalGap = Scaled(8);
            int statusAvailable = Math.Max(1, inner - signalSize - signalGap);
            // The status text is measured so that the dot and text are centred together: inner
            // 388, dot 8, gap 8 and text 100 give statusX = 12 + (388 - 16 - 100) / 2 = 148, with
            // the text at 164.
            int statusWidth = Math.Min(statusAvailable, TextRenderer.MeasureText(scope.window.status.Text, scope.window.status.Font, new Size(statusAvailable, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl).Width);
            int statusX = pad + (inner - signalSize - signalGap - statusWidth) / 2;
            int statusTop = overline.Bottom + Scaled(3);
            int statusHeight = Math.Max(Scaled(28), TextHeight(scope.window.status, statusWidth));
            scope.window.status.SetBounds(statusX + signalSize + signalGap, statusTop, statusWidth, statusHeight);
            // The dot is centred on the first 28-pixel line rather than on the whole label, so it
            // stays beside the first line when the text wraps.
            signal.SetBounds(statusX, statusTop + (Scaled(28) - signalSize) / 2, signalSize, signalSize);

            int sectionTop = PlaceOptional(elapsed, scope.window.status.Bottom, ref inner, ref pad);
            sectionTop = PlaceOptional(explanation, sectionTop, ref inner, ref pad);
            PlaceButton(scope.window.connect, sectionTop + Scaled(8), 48, ref inner, ref pad);
            int connectionHeight;
            // For guests the mode hint is left out and the account note and sign-in button move into
            // the connection card; otherwise those two controls are placed in the credentials card
            // below.
            if (scope.window.guestAccess)
            {
                connectionHeight = scope.window.connect.Bottom;
            }
            else
            {
                connectionHeight = PlaceOptional(modeHint, scope.window.connect.Bottom, ref inner, ref pad);
            }
            modeHint.Visible = !scope.window.guestAccess && modeHint.Text.Length > 0;

            if (scope.window.guestAccess)
            {
                PlaceLabel(accountNote, connectionHeight + Scaled(8), 0, ref inner, ref pad);
                PlaceButton(signIn, accountNote.Bottom + Scaled(8), 44, ref inner, ref pad);
                connectionHeight = signIn.Bottom;
            }

            // Card height is the bottom of its last child plus pad.
            connection.SetBounds(x, header.Bottom + gap, width, connectionHeight + pad);

            PlaceLabel(serverLabel, pad, 23, ref inner, ref pad);
            // The country list appears only when it has items and scope.window.links is not empty.
            bool hasChoice = scope.window.servers.Items.Count > 0 && scope.window.links.Length != 0;
            int serverTop = serverLabel.Bottom;
            scope.window.servers.Visible = hasChoice;
            // The note appears when there is no choice, or for a signed-in user when the catalogue
            // is cached or HasCountryChoice returns false; the chain below picks its text in that
            // priority.
            serverNote.Visible = !hasChoice || (!scope.window.guestAccess && (scope.window.catalogueCached || !scope.window.HasCountryChoice()));
            if (serverNote.Visible)
            {
                serverNote.Text = scope.window.guestAccess
                    ? "Войдите в аккаунт NORRORIO для выбора страны. Гостевой сервер выбирается автоматически."
                    : scope.window.catalogueCached
                        ? "Сохранённый список. Доступность проверим при подключении."
                        : hasChoice
                            ? "Выберите страну перед подключением."
                            : scope.window.catalogueLoading
                                ? "Получаем список стран…"
                                : scope.window.catalogueFailed
                                    ? "Список стран недоступен. Нажмите «Подключить» для повтора."
                                    : "Сейчас нет доступных стран.";
                PlaceLabel(serverNote, serverTop + Scaled(8), 0, ref inner, ref pad);
                serverTop = serverNote.Bottom;
            }
            if (hasChoice)
            {
                scope.window.servers.SetBounds(pad, serverTop + Scaled(8), inner, Scaled(36));
                serverTop = scope.window.servers.Bottom;
            }
            PlaceButton(scope.window.speed, serverTop + Scaled(6), 34, ref inner, ref pad);
            serverCard.SetBounds(x, connection.Bottom + gap, width, scope.window.speed.Bottom + pad);

            int credentialsBottom = serverCard.Bottom;
            // The credentials card only exists for signed-in users; guests end the page at the
            // server card.
            int credentialsInner = width - pad * 2;
            if (!scope.window.guestAccess)
            {
                PlaceLabel(accountName, pad, 20, ref credentialsInner, ref pad);
                PlaceLabel(accountNote, accountName.Bottom + Scaled(3), 0, ref credentialsInner, ref pad);
                PlaceButton(signIn, accountNote.Bottom + Scaled(8), 44, ref credentialsInner, ref pad);
                // The two links split the remaining width: 388 with a gap of 10 gives 189 and 189.
                int linkWidth = (credentialsInner - gap) / 2;
                cabinet.SetBounds(pad, signIn.Bottom + Scaled(4), linkWidth, Scaled(34));
                forget.SetBounds(pad + linkWidth + gap, cabinet.Top, credentialsInner - linkWidth - gap, cabinet.Height);
                credentials.SetBounds(x, credentialsBottom + gap, width, cabinet.Bottom + pad / 2);
                credentialsBottom = credentials.Bottom;
            }
            if (scope.uiPreview && scope.window.PreviewWorkArea == null)
            {
                note.SetBounds(x, credentialsBottom + gap, width, Scaled(20));
            }
            return credentialsBottom + Scaled(10);
        }

        /// <summary>
        /// Measures word-wrapped height at the given width and adds two scaled pixels of slack.
        /// </summary>
        internal int TextHeight(Label label, int available)
        {
            return TextRenderer.MeasureText(label.Text, label.Font, new Size(available, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl).Height + Scaled(2);
        }

        /// <summary>
        /// Height is the wrapped text height, but never less than the scaled minimum; a minimum of
        /// 0 means text height only.
        /// </summary>
        internal void PlaceLabel(Label label, int y, int minimum, ref int inner, ref int pad)
        {
            label.SetBounds(pad, y, inner, Math.Max(Scaled(minimum), TextHeight(label, inner)));
        }

        /// <summary>
        /// An empty label collapses to zero height and returns y unchanged, so no gap is left;
        /// otherwise it sits 4 scaled pixels below y and returns its bottom.
        /// </summary>
        internal int PlaceOptional(Label label, int y, ref int inner, ref int pad)
        {
            label.Visible = label.Text.Length != 0;
            if (label.Text.Length == 0)
            {
                label.SetBounds(pad, y, inner, 0);
                return y;
            }
            PlaceLabel(label, y + Scaled(4), 0, ref inner, ref pad);
            return label.Bottom;
        }

        internal void PlaceButton(VpnButton button, int y, int minimum, ref int inner, ref int pad)
        {
            // Height is the larger of the scaled minimum and the button's own ActionHeight for
            // that width.
            button.SetBounds(pad, y, inner, Math.Max(Scaled(minimum), button.ActionHeight(inner)));
        }

        internal void FitLayout()
        {
            // Does nothing while the server menu is open or closing.
            if (layingOut || scope.window.serverMenuOpen || scope.window.serverMenuClosing)
            {
                return;
            }

            layingOut = true;
            try
            {
                if (!fitWindow)
                {
                    Size browserSize = canvas.ClientSize;
                    LayoutPage(browserSize.Width);
                    return;
                }

                Rectangle area = Screen.FromControl(scope.window).WorkingArea;
                Size work = scope.window.PreviewWorkArea ?? area.Size;
                // Window chrome, the outer size minus the client size, is subtracted so the whole
                // window fits the working area.
                int maximumWidth = Math.Max(1, work.Width - (scope.window.Width - scope.window.ClientSize.Width));
                int maximumHeight = Math.Max(1, work.Height - (scope.window.Height - scope.window.ClientSize.Height));
                // The start scale is DeviceDpi / 96 (144 dpi gives 1.5), capped so a 440 × 666
                // design page fits; a 1366 × 728 area with 16 × 39 chrome allows 689 / 666 ≈ 1.03,
                // so at 96 dpi the fit stays 1.0.
                float fit = Math.Min(scope.uiPreview ? scope.window.renderScale : scope.window.DeviceDpi / 96f,
                    Math.Min(maximumWidth / 440f, maximumHeight / 666f));
                int width = scope.window.ClientSize.Width;
                int contentHeight = 0;
                // Up to four tries, each shrinking by the overshoot ratio: content 720 against a
                // limit of 689 multiplies the fit by 685 / 720 ≈ 0.951.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    ApplyScale(fit);
                    width = Math.Max(1, Math.Min(maximumWidth, Scaled(440)));
                    contentHeight = LayoutPage(width) + (scope.window.navigation?.Height ?? Scaled(78));
                    if (contentHeight <= maximumHeight)
                    {
                        break;
                    }
                    fit *= Math.Max(1, maximumHeight - 4) / (float)contentHeight;
                }
                // The height is at least 560 scaled pixels for guests or 650 otherwise, does not
                // drop below the current height except on the initial fit, and is capped at the
                // maximum even when content still overflows.
                int minimum = Scaled(scope.window.guestAccess ? 560 : 650);
                int current = initialFit ? 0 : scope.window.ClientSize.Height;
                int height = Math.Min(maximumHeight, Math.Max(minimum, Math.Max(contentHeight, current)));
                initialFit = false;
                Size client = new(width, height);
                if (scope.window.ClientSize != client)
                {
                    scope.window.ClientSize = client;
                }
                if (!scope.uiPreview)
                {
                    // Keeps the window inside the working area; Math.Max stops the range from
                    // inverting when the window is larger than the area, since Math.Clamp throws
                    // when min exceeds max.
                    scope.window.Left = Math.Clamp(scope.window.Left, area.Left, Math.Max(area.Left, area.Right - scope.window.Width));
                    scope.window.Top = Math.Clamp(scope.window.Top, area.Top, Math.Max(area.Top, area.Bottom - scope.window.Height));
                }
            }
            finally
            {
                layingOut = false;
            }
        }
    }
}
