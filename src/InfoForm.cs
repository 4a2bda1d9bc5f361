/*
 * Shows a borderless, maximized help window whose help text the user can switch between Russian
 * and English with two buttons, styled by a dark or light palette plus an accent color. The text
 * sits in an auto-sized label inside a panel with native scrolling turned off. A separate custom
 * scrollbar's value becomes a negative vertical offset of that label, and the scroll range is
 * recomputed on panel resize, language change and theme change. Because there is no system frame,
 * WndProc answers the hit-test message itself, so an 8 px band along the edges resizes the window.
 * _isRussian, _darkTheme and _accentColor are shared state read by both SetLanguage and
 * ApplyThemeColors when coloring the buttons.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SamModOrganizer
{
    public class InfoForm : Form
    {
        private CustomTitleBar _titleBar = null!;
        private Panel _topPanel = null!;
        private Button _btnRu = null!;
        private Button _btnEn = null!;
        private Panel _contentHost = null!;
        private Panel _scrollPanel = null!;
        private DarkScrollBar _vScroll = null!;
        private Label _lblText = null!;
        /// <summary>
        /// Gap between the label and the panel edges; the left/right pair sets the wrap width, the
        /// top/bottom pair adds to the scrollable height, and left/top give the label's resting
        /// location.
        /// </summary>
        private const int TextPaddingLeft = 16;
        private const int TextPaddingTop = 16;
        private const int TextPaddingRight = 16;
        private const int TextPaddingBottom = 16;

        // язык по умолчанию:
        private bool _isRussian = true;

        // темы:
        private bool _darkTheme = true;
        /// <summary>
        /// Accent forwarded to the title bar and the scrollbar; only the two-argument ApplyTheme
        /// overload replaces it.
        /// </summary>
        private Color _accentColor = Color.MediumOrchid;

        /// <summary>
        /// Dark/light pairs chosen by _darkTheme; the active/inactive button pair marks which
        /// language is currently shown.
        /// </summary>
        private readonly Color _formBackDark = Color.FromArgb(36, 40, 48);
        private readonly Color _topBackDark = Color.FromArgb(28, 32, 40);
        private readonly Color _scrollBackDark = Color.FromArgb(36, 40, 48);
        private readonly Color _textDark = Color.FromArgb(230, 230, 240);
        private readonly Color _btnActiveDark = Color.FromArgb(70, 120, 200);
        private readonly Color _btnInactiveDark = Color.FromArgb(50, 54, 62);
        private readonly Color _formBackLight = Color.FromArgb(210, 214, 220);
        private readonly Color _topBackLight = Color.FromArgb(200, 204, 212);
        private readonly Color _scrollBackLight = Color.FromArgb(225, 228, 235);
        private readonly Color _textLight = Color.Black;
        private readonly Color _btnActiveLight = Color.FromArgb(0, 192, 192);
        private readonly Color _btnInactiveLight = Color.FromArgb(223, 226, 234);
        /// <summary>
        /// Win32 hit-test message and the codes WndProc returns to tell Windows which edge or
        /// corner is under the cursor on this frameless form.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        private const int HTCLIENT = 1;
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTBOTTOM = 15;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;

        // тексты:
        private readonly string _textRu = @"1. Общее:

  Multi Manager работает сразу с 5 играми:
- Serios Sam Fusion
- Serios Sam Siberian Mayhem
- Serious Sam 4
- Serious Sam 3: BFE
- Serious Sam HD: The Second Encounter

2. Таблица модов, колонки:

- Enable - показывает включённые моды.
- Символ звёздочка - можно отметить избранные моды для удобного поиска. (через ПКМ по колонке можно дополнительно с ней взаимодействовать).
- Lock Enable - блокирует мод, чтобы его нельзя было случайно включить. (через ПКМ по колонке можно дополнительно с ней взаимодействовать).
- Lock Disable - блокирует мод, чтобы его нельзя было случайно выключить. (через ПКМ по колонке можно дополнительно с ней взаимодействовать).
- Mod Name - название мода. (названия модов на китайском, корейском, японском и ещё паре языков переводятся на английский. По ПКМ можно копировать название мода).
- Date - указывает на то, когда мод был скачан; если его перекачать, то дата обновится.
- Folder Path - путь к папке/файлу gro. (По ПКМ можно копировать путь к файлу).
- TXT File - путь к папке/файлу txt. (По ПКМ можно копировать название txt-файла).
- JPG File - путь к папке/файлу jpg. (По ПКМ можно копировать название jpg-файла).
- Workshop URL - ссылка на страницу мода в Steam Workshop. (По ПКМ можно копировать URL).

  В таблице работают сочетания клавиш Shift+ЛКМ, Ctrl+ЛКМ, на Space и Enter можно включать/выключать моды. Все колонки можно сортировать.

2-1. Кнопки и другое:

- Refresh - обновить таблицу модов. (для SS3:BFE / SSHD:TSE нужно зайти в игру, скачать моды и так же перезайти после скачивания, и потом обновлять, иначе никак).
- Enable All - включить все моды.
- Disable All - выключить все моды.
- Зелёная полоска состояния - показывает: выбранную игру на данный момент, общее количество модов, сколько модов включено, общий вес всех скачанных модов, свободное место на диске где установлена игра, выбранные/выделенные на данный момент моды.

- Enable Addons - включить все дополнительные моды, которые требует основной выбранный мод. (при включённом ползунке возле корзинки помимо дополнительных модов включится и основной мод).
- Disable Addons - выключить все дополнительные моды, которые требует основной выбранный мод. (при включённом ползунке возле корзинки помимо дополнительных модов выключится и основной мод).
- Clear - очистить строку поиска.
- Кнопка со значком игры - на ПКМ/ЛКМ/Mouse 3 переключать игру.
- Кнопка Editor ""игра"" - запустить редактор, если он скачан. (запускает редактор через Steam, не через папку).
- Кнопка Run ""игра"" - запустить игру. (по ПКМ можно открыть директорию игры).
- Иконка ""Солнце"" - поменять тему. (Доступно 2).
- Иконка ""Инфо"" - открыть это окно.

  Окно Addon Mods под превью/картинкой показывает, какие дополнительные моды требуются для основного мода, а также показывает количество модов в двух вариантах (к примеру 5/5 - 5 скачанных и 5 не скачанных).
  В этом окне двойной клик по скачанному моду перемещает вас на этот самый мод в общей таблице и выделяет его. Двойной клик по не скачанному моду открывает этот мод в Steam.

- [ON] - мод включён.
- [OFF] - мод выключен.
- [MISSING] - мод не скачан.

2-2. Окошко для пресетов:

  В этом окне вы можете создавать пресеты из разных модов, чтобы быстро с ними взаимодействовать. Двойной щелчок по пресету - редактирование (если вы добавили мод в пресет, а потом отписались от него, то вы это увидите в таблице пресетов при редактировании).

- Плюсик - создать пресет.
- Activate Preset - включить все моды из пресета.
- Deactivate Preset - выключить все моды из пресета.
- Ползунок - если включён - дополнительно включает и выключает основной мод при активации кнопок Enable Addons / Disable Addons. Если выключен - то будут включаться и выключаться только моды в окне Addon Mods.
- Корзинка - удалить пресет. (можно выделять несколько штук и удалять на клавишу Delete).

- Ctrl+Alt+P - быстрое сохранение текущего состояния включённых модов в новый пресет (открывается окно с уже отмеченными выбранными модами).

3. Основное окно/таблица для создания пресетов:

  Здесь немного того, что стоит знать.

- Колонка Enable - показывает выбранные моды (не включённые) и их количество.
- Mod Name - название мода.
- Preset name - указать/указывает название пресета.
- Clear - очистить строку поиска.

  На Space и Enter можно включать/выключать моды. Все колонки можно сортировать.

- Кнопка Open the collection link Steam - можно вставить ссылку на коллекцию Steam, чтобы быстро выбрать все моды (Select all items from the collection) и так же быстро их добавить/отметить (Apply Selection) в общей таблице пресетов.
  Это было сделано для того, чтобы быстро добавлять/отмечать большое количество модов из кастомных коллекций для того случая, если основной мод не имеет дополнительных модов в таблице Addon Mods, а имеет только ссылку на коллекцию.
  Выделять по одному моду было бы намного дольше. Естественно, ручная настройка всегда доступна. Окно коллекций так же показывает, скачан мод или нет. Все колонки можно сортировать.";

        /// <summary>
        /// English counterpart of _textRu with the same sections, swapped into the label by
        /// SetLanguage.
        /// </summary>
        private readonly string _textEn = @"1. General:

  Multi Manager works with 5 games at once:
- Serios Sam Fusion
- Serios Sam Siberian Mayhem
- Serious Sam 4
- Serious Sam 3: BFE
- Serious Sam HD: The Second Encounter

2. Mod table, columns:

- Enable - shows enabled mods.
- Star symbol - you can mark favorite mods for easy searching. (Right-click on the column header for additional interaction).
- Lock Enable - locks the mod so it cannot be accidentally enabled. (Right-click on the column header for additional interaction).
- Lock Disable - locks the mod so it cannot be accidentally disabled. (Right-click on the column header for additional interaction).
- Mod Name - the name of the mod. (Mod names in Chinese, Korean, Japanese, and a couple of other languages are translated into English. Right-click to copy the mod name).
- Date - indicates when the mod was downloaded; if you re-download it, the date will update.
- Folder Path - path to the folder/.gro file. (Right-click to copy the file path).
- TXT File - path to the folder/.txt file. (Right-click to copy the .txt file name).
- JPG File - path to the folder/.jpg file. (Right-click to copy the .jpg file name).
- Workshop URL - link to the mod's page on Steam Workshop. (Right-click to copy the URL).

  Keyboard shortcuts work in the table: Shift+LMB, Ctrl+LMB. Pressing Space or Enter toggles mods on/off. All columns can be sorted.

2-1. Buttons and other elements:

- Refresh - refresh the mod table. (For SS3:BFE / SSHD:TSE you need to launch the game, download mods, then restart the game after downloading, and only then refresh – otherwise it won't work).
- Enable All - enable all mods.
- Disable All - disable all mods.
- Green status bar - shows: the currently selected game, total number of mods, how many mods are enabled, total size of all downloaded mods, free space on the drive where the game is installed, and currently selected/highlighted mods.

- Enable Addons - enable all additional mods required by the selected main mod. (When the toggle switch next to the trash can is ON, the main mod will also be enabled along with the addons).
- Disable Addons - disable all additional mods required by the selected main mod. (When the toggle switch next to the trash can is ON, the main mod will also be disabled along with the addons).
- Clear - clear the search box.
- Game icon button - switch games using RMB/LMB/Mouse 3.
- Editor ""<game>"" button - launch the editor if it is installed. (Launches the editor via Steam, not via folder).
- Run ""<game>"" button - launch the game. (Right-click to open the game directory).
- ""Sun"" icon - change theme. (2 themes available).
- ""Info"" icon - open this window.

  The Addon Mods window below the preview image shows which additional mods are required for the main mod, and also shows the number of mods in two numbers (e.g., 5/5 – 5 installed and 5 missing).
  In this window, double-clicking an installed mod will jump to that mod in the main table and highlight it. Double-clicking a missing mod will open its Steam Workshop page.

- [ON] - mod enabled.
- [OFF] - mod disabled.
- [MISSING] - mod is not downloaded.

2-2. Presets window:

  In this window you can create presets from different mods to quickly interact with them. Double-click on a preset – edit (if you added a mod to a preset and later unsubscribed from it, you will see this in the preset table when editing).

- Plus sign - create a preset.
- Activate Preset - enable all mods from the preset.
- Deactivate Preset - disable all mods from the preset.
- Toggle switch - if ON, additionally enables/disables the main mod when using the Enable Addons / Disable Addons buttons. If OFF, only the mods in the Addon Mods window will be toggled.
- Trash can - delete a preset. (You can select multiple presets and press Delete).

- Ctrl+Alt+P - quickly save the current state of enabled mods to a new preset (opens a window with the already selected mods checked).

3. Main window / table for creating presets:

  Here's a little something worth knowing.

- Enable column - shows the selected (not necessarily enabled) mods and their count.
- Mod Name - the name of the mod.
- Preset name - specify/shows the preset name.
- Clear - clear the search box.

  Pressing Space or Enter toggles mods on/off. All columns can be sorted.

- ""Open the collection link Steam"" button - you can paste a link to a Steam collection to quickly select all mods (""Select all items from the collection"") and quickly add/check them (""Apply Selection"") in the main preset table.
  This was made to quickly add/check a large number of mods from custom collections in case the main mod does not have addons listed in the Addon Mods table, but only provides a link to a collection.
  Selecting mods one by one would be much slower. Of course, manual selection is always available. The collection window also shows whether a mod is downloaded or not. All columns can be sorted.";

        // конструктор:

        public InfoForm()
        {
            Text = "Manager information";
            StartPosition = FormStartPosition.CenterParent;
            // Starts maximized; MinimumSize still bounds manual resizing once the window is
            // restored.
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(800, 500);
            // No system frame, so resizing comes from the WndProc hit-test handling and the
            // caption from CustomTitleBar.
            FormBorderStyle = FormBorderStyle.None;

            // заголовок
            _titleBar = new CustomTitleBar(this);
            _titleBar.Dock = DockStyle.Top;
            // Caption set in Russian here; SetLanguage at the end of the constructor sets it again
            // from the chosen language.
            _titleBar.SetTitleAndIcon("Информация о менеджере", this.Icon);

            // панель кнопок языка
            _topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40
            };

            _btnRu = new Button
            {
                Text = "RU",
                Width = 60,
                Height = 24,
                Left = 10,
                Top = 8,
                FlatStyle = FlatStyle.Flat
            };
            _btnRu.FlatAppearance.BorderSize = 0;
            // Both buttons go through SetLanguage, which swaps the text, recolors the buttons and
            // rewraps, so the click handlers need nothing else.
            _btnRu.Click += (s, e) => SetLanguage(true);

            _btnEn = new Button
            {
                Text = "EN",
                Width = 60,
                Height = 24,
                Left = _btnRu.Right + 8,
                Top = 8,
                FlatStyle = FlatStyle.Flat
            };
            _btnEn.FlatAppearance.BorderSize = 0;
            _btnEn.Click += (s, e) => SetLanguage(false);

            _topPanel.Controls.Add(_btnRu);
            _topPanel.Controls.Add(_btnEn);

            // контент + скроллбар
            _contentHost = new Panel
            {
                Dock = DockStyle.Fill
            };

            _scrollPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = false
            };
            // Resize rewraps the text to the new width and recomputes the scroll range; the wheel
            // steps the custom scrollbar.
            _scrollPanel.Resize += ScrollPanel_Resize;
            _scrollPanel.MouseWheel += ScrollPanel_MouseWheel;

            // Custom-drawn bar docked right; its Minimum, Maximum and Value drive the label offset
            // rather than any native scrolling.
            _vScroll = new DarkScrollBar
            {
                Dock = DockStyle.Right,
                Width = 16
            };
            // Value changes move the label through ApplyScrollPosition.
            _vScroll.ValueChanged += VScroll_ValueChanged;

            // текст справки
            _lblText = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 11f),
                Location = new Point(TextPaddingLeft, TextPaddingTop)
            };

            // The label is the scroll panel's only child; its height after wrapping is what
            // UpdateScrollBar measures.
            _scrollPanel.Controls.Add(_lblText);

            // The Fill panel is added before the right-docked scrollbar so that, with WinForms
            // laying out docked controls from the last added backward, the bar claims its 16 px
            // strip first and the panel fills the rest.
            _contentHost.Controls.Add(_scrollPanel);
            _contentHost.Controls.Add(_vScroll);

            // Same ordering rule: the title bar is added last, so it takes the top edge first, the
            // language panel sits below it, and the content host fills what remains.
            this.Controls.Add(_contentHost);
            this.Controls.Add(_topPanel);
            this.Controls.Add(_titleBar);

            // Language first, so the label has text and a wrap width before theming and the final
            // scroll-range pass.
            SetLanguage(true);
            ApplyThemeColors();
            UpdateScrollBar();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                // LParam carries screen coordinates packed as two 16-bit halves; casting each half
                // to short keeps negative values, which occur on monitors left of or above the
                // primary one.
                int lParam = unchecked((int)m.LParam.ToInt64());
                int x = unchecked((short)(lParam & 0xFFFF));
                int y = unchecked((short)((lParam >> 16) & 0xFFFF));

                // Converted to client space so the 8 px edge band can be compared with ClientSize.
                System.Drawing.Point clientPoint = this.PointToClient(new System.Drawing.Point(x, y));

                // Points inside the title bar's bounds are not treated as edges, so the title bar
                // control keeps receiving its own mouse input there.
                bool onTitleBar = _titleBar != null && _titleBar.Bounds.Contains(clientPoint);
                bool left = clientPoint.X <= 8;
                bool right = clientPoint.X >= this.ClientSize.Width - 8;
                bool top = clientPoint.Y <= 8;
                bool bottom = clientPoint.Y >= this.ClientSize.Height - 8;

                if (!onTitleBar && (left || right || top || bottom))
                {
                    // Corners are tested before single edges, so a point like (3, 4), where left
                    // and top are both true, yields diagonal resizing rather than just left.
                    if (left && top) m.Result = (IntPtr)HTTOPLEFT;
                    else if (right && top) m.Result = (IntPtr)HTTOPRIGHT;
                    else if (left && bottom) m.Result = (IntPtr)HTBOTTOMLEFT;
                    else if (right && bottom) m.Result = (IntPtr)HTBOTTOMRIGHT;
                    else if (left) m.Result = (IntPtr)HTLEFT;
                    else if (right) m.Result = (IntPtr)HTRIGHT;
                    else if (top) m.Result = (IntPtr)HTTOP;
                    else if (bottom) m.Result = (IntPtr)HTBOTTOM;
                }
                else
                {
                    // Everything else is client area, including the title bar; default processing
                    // is skipped for this message.
                    m.Result = (IntPtr)HTCLIENT;
                }

                // Returning here keeps base.WndProc from replacing the m.Result set above.
                return;
            }

            // All other messages get default handling.
            base.WndProc(ref m);
        }

        // тема:

        public void ApplyTheme(bool dark)
        {
            // Keeps the current accent color; the scroll range is recalculated after the recolor.
            _darkTheme = dark;
            ApplyThemeColors();
            UpdateScrollBar();
        }

        /// <summary>
        /// Same as the one-argument overload but also replaces the accent used by the title bar and
        /// scrollbar.
        /// </summary>
        public void ApplyTheme(bool dark, Color accentColor)
        {
            _accentColor = accentColor;
            _darkTheme = dark;
            ApplyThemeColors();
            UpdateScrollBar();
        }

        private void ApplyThemeColors()
        {
            BackColor = _darkTheme ? _formBackDark : _formBackLight;
            // The null-conditional call and the null checks below let this run even if a control
            // field has not been created yet.
            _titleBar?.ApplyTheme(_darkTheme, _accentColor);

            if (_topPanel != null) _topPanel.BackColor = _darkTheme ? _topBackDark : _topBackLight;
            if (_contentHost != null) _contentHost.BackColor = _darkTheme ? _formBackDark : _formBackLight;
            if (_scrollPanel != null) _scrollPanel.BackColor = _darkTheme ? _scrollBackDark : _scrollBackLight;
            if (_lblText != null) _lblText.ForeColor = _darkTheme ? _textDark : _textLight;

            Color activeBtn = _darkTheme ? _btnActiveDark : _btnActiveLight;
            Color inactiveBtn = _darkTheme ? _btnInactiveDark : _btnInactiveLight;
            Color btnForeColor = _darkTheme ? Color.White : Color.Black;

            if (_btnRu != null)
            {
                // The button highlight follows _isRussian, so a theme change keeps the active
                // language marked.
                _btnRu.BackColor = _isRussian ? activeBtn : inactiveBtn;
                _btnRu.ForeColor = btnForeColor;
            }
            if (_btnEn != null)
            {
                _btnEn.BackColor = _isRussian ? inactiveBtn : activeBtn;
                _btnEn.ForeColor = btnForeColor;
            }

            if (_vScroll != null)
            {
                // The scrollbar draws itself, so its colors are pushed into it and Invalidate asks
                // for a repaint with them.
                _vScroll.DarkTheme = _darkTheme;
                _vScroll.AccentColor = _accentColor;
                _vScroll.Invalidate();
            }
        }

        // скролл:

        private void ScrollPanel_Resize(object? sender, EventArgs e)
        {
            if (_scrollPanel == null || _lblText == null) return;

            // Wrap width is the panel width minus the side padding, floored at 100: a 900 px panel
            // gives 868, a 120 px panel gives 100.
            int maxWidth = Math.Max(100, _scrollPanel.ClientSize.Width - TextPaddingLeft - TextPaddingRight);
            // A height of 0 leaves the height unlimited, so the auto-sized label wraps at maxWidth
            // and grows taller instead of wider.
            _lblText.MaximumSize = new Size(maxWidth, 0);

            // The new wrap changes the label height, so the range must be recomputed after it.
            UpdateScrollBar();
        }

        private void UpdateScrollBar()
        {
            if (_scrollPanel == null || _lblText == null || _vScroll == null) return;

            // Total scrollable height is the wrapped label plus the top and bottom padding.
            int contentHeight = _lblText.Height + TextPaddingTop + TextPaddingBottom;
            int visibleHeight = _scrollPanel.ClientSize.Height;
            // Keeps the range calculation sane while the panel has not been laid out yet.
            if (visibleHeight <= 0) visibleHeight = 1;

            // The range equals the overflow: a 1200 px label + 32 padding = 1232 against 600
            // visible gives 632 px of travel; zero or less means everything fits.
            int maxScroll = contentHeight - visibleHeight;
            if (maxScroll <= 0)
            {
                // No overflow: hide the bar, collapse its range and return the label to its
                // unscrolled spot so that shorter text cannot stay shifted upward.
                _vScroll.Visible = false;
                _vScroll.Minimum = 0;
                _vScroll.Maximum = 0;
                _vScroll.Value = 0;
                _lblText.Location = new Point(TextPaddingLeft, TextPaddingTop);
            }
            else
            {
                _vScroll.Visible = true;
                _vScroll.Minimum = 0;
                _vScroll.Maximum = maxScroll;
                // The wheel step is 30 px; the page step is half the view but at least 60, e.g.
                // 300 for a 600 px panel and 60 for a 100 px one.
                _vScroll.SmallChange = 30;
                _vScroll.LargeChange = Math.Max(visibleHeight / 2, 60);

                // Clamps the old position when the range shrank, such as after enlarging the
                // window or switching to shorter text.
                if (_vScroll.Value > _vScroll.Maximum)
                    _vScroll.Value = _vScroll.Maximum;

                // The offset is reapplied because the label or range may have changed while the
                // value stayed the same.
                ApplyScrollPosition();
            }
        }

        /// <summary>
        /// Scrolling moves the label up by the scrollbar value: a value of 100 puts its top at 16 -
        /// 100 = -84, and the panel clips the part above.
        /// </summary>
        private void ApplyScrollPosition()
        {
            if (_lblText == null || _vScroll == null) return;
            int offset = _vScroll.Value;
            _lblText.Location = new Point(TextPaddingLeft, TextPaddingTop - offset);
        }

        /// <summary>
        /// Bridges scrollbar value changes to the one repositioning routine used everywhere.
        /// </summary>
        private void VScroll_ValueChanged(object? sender, EventArgs e)
        {
            ApplyScrollPosition();
        }

        private void ScrollPanel_MouseWheel(object? sender, MouseEventArgs e)
        {
            // Ignored while nothing overflows and the bar is hidden.
            if (_vScroll == null || !_vScroll.Visible) return;

            // Only the sign of Delta counts: each wheel event moves one SmallChange, upward for a
            // positive Delta.
            int delta = e.Delta > 0 ? -_vScroll.SmallChange : _vScroll.SmallChange;
            int newVal = _vScroll.Value + delta;
            // Clamped to the range before assignment, so the scrollbar only receives in-range
            // values.
            if (newVal < _vScroll.Minimum) newVal = _vScroll.Minimum;
            if (newVal > _vScroll.Maximum) newVal = _vScroll.Maximum;
            _vScroll.Value = newVal;
        }

        // язык:

        private void SetLanguage(bool isRussian)
        {
            // Stored so a later ApplyThemeColors highlights the same button.
            _isRussian = isRussian;

            if (_lblText != null)
                _lblText.Text = isRussian ? _textRu : _textEn;

            // The form caption and the custom title bar are kept in step with the language.
            Text = isRussian ? "Информация о менеджере" : "Manager information";
            _titleBar?.SetTitleAndIcon(Text, this.Icon);

            // Repeats the button coloring from ApplyThemeColors, so switching language alone
            // updates the highlight without a full theme pass.
            Color activeBtn = _darkTheme ? _btnActiveDark : _btnActiveLight;
            Color inactiveBtn = _darkTheme ? _btnInactiveDark : _btnInactiveLight;
            Color btnForeColor = _darkTheme ? Color.White : Color.Black;

            if (_btnRu != null)
            {
                _btnRu.BackColor = isRussian ? activeBtn : inactiveBtn;
                _btnRu.ForeColor = btnForeColor;
            }
            if (_btnEn != null)
            {
                _btnEn.BackColor = isRussian ? inactiveBtn : activeBtn;
                _btnEn.ForeColor = btnForeColor;
            }

            // The new text changes the label height; calling the resize handler directly rewraps
            // it and recomputes the scroll range.
            ScrollPanel_Resize(_scrollPanel, EventArgs.Empty);
        }
    }
}
