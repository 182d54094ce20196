/*
 * A borderless WPF window that runs either an install or an uninstall flow, chosen by the
 * constructor flag. The constructor builds the fixed frame once: the rounded shell, drifting
 * glows, the title bar and the side logo. ShowPage then swaps each step page into the single
 * `pages` grid. Each page builder sets `primaryNow` so Enter fires its main button. The Run
 * methods hand the work to Core on a thread-pool task and set `busy` to block closing, then
 * continue on the UI context to show either a done page or an error page with retry. Shot renders
 * a chosen page to a PNG and closes, to check how it looks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace Lanberex
{
    class Win : Window
    {
        /// <summary>
        /// Fixed for the window's life; picks the install or uninstall texts and pages, and the
        /// first page shown.
        /// </summary>
        readonly bool installer;
        /// <summary>
        /// Target folder. In install mode the folder picker can replace it. RunInstall normalizes
        /// it once at run time.
        /// </summary>
        string dir;
        /// <summary>
        /// Host for the current step. ShowPage clears it before adding, so it holds one page at a
        /// time.
        /// </summary>
        readonly Grid pages = new Grid();
        /// <summary>
        /// Inner content of the rounded shell. It is clipped to its own size, so glows and children
        /// do not spill past the corners.
        /// </summary>
        readonly Grid frame = new Grid();
        /// <summary>
        /// True while a Core task runs. It is set on the UI thread before Task.Run and cleared in
        /// the UI-context continuation. The close button, Escape and the Closing handler all check
        /// it.
        /// </summary>
        bool busy;
        /// <summary>
        /// Button that Enter triggers. Set to null while progress is shown, so Enter does nothing
        /// then.
        /// </summary>
        Btn primaryNow;
        /// <summary>
        /// Static, so every window and every Img call shares one decoded bitmap.
        /// </summary>
        static BitmapImage imgCache;

        public Win(bool installer, string uninstDir)
        {
            this.installer = installer;
            // Install mode takes the first non-null of the installed dir, the legacy dir and the
            // default. Uninstall mode uses the passed folder as given.
            dir = installer
                ? (Core.InstalledDir() ?? Core.LegacyDir() ?? Info.DefaultDir)
                : uninstDir;

            Title = "Dalnefen RP" + (installer ? " — установка" : " — удаление");
            Width = 700;
            Height = 460;
            // Своя скруглённая рамка — без системного крестика/заголовка.
            WindowStyle = WindowStyle.None;
            // WPF only allows transparency with WindowStyle.None. With the transparent background,
            // the 20px shell margin shows the drop shadow instead of a window fill.
            AllowsTransparency = true;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            Icon = Img();

            var shell = new Border
            {
                Margin = new Thickness(20),
                CornerRadius = new CornerRadius(20),
                Background = Th.Bg,
                BorderBrush = Th.Stroke,
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 36, ShadowDepth = 8, Direction = 270, Opacity = 0.6,
                },
            };
            Content = shell;

            shell.Child = frame;
            // Rebuilt on every size change. Radius 19 sits just inside the shell's 20 corner
            // radius and its 1px border.
            frame.SizeChanged += (s, e) =>
                frame.Clip = new RectangleGeometry(new Rect(0, 0, frame.ActualWidth, frame.ActualHeight), 19, 19);

            // фоновые свечения, как у Steam
            frame.Children.Add(Glow(Th.A1, 460, -190, 230, 0.42, 20));
            frame.Children.Add(Glow(Th.C("#466EFF"), 420, 430, -230, 0.42, 26));

            var root = new Grid();
            // Fixed 52px title row; the star row below takes the rest of the height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            root.RowDefinitions.Add(new RowDefinition());
            frame.Children.Add(root);

            // верхняя полоска: логотип + имя слева, кнопки окна справа
            var bar = new DockPanel { Margin = new Thickness(18, 0, 8, 0) };

            var winBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Minimize works even while busy; only closing is blocked.
            winBtns.Children.Add(WinBtn("M5,12 L19,12", false,
                () => WindowState = WindowState.Minimized));
            winBtns.Children.Add(WinBtn("M6,6 L18,18 M18,6 L6,18", true,
                () => { if (!busy) Close(); }));
            // Docked right and added before the logo. The DockPanel's last child, the empty
            // Border, fills the middle.
            DockPanel.SetDock(winBtns, Dock.Right);
            bar.Children.Add(winBtns);

            var logo = new Image
            {
                Source = Img(), Width = 28, Height = 28,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { Color = Th.A1, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.45 },
            };
            bar.Children.Add(logo);
            var name = Th.T(Th.Spaced("DALNEFEN", 2), 12, Th.Text, Th.Display);
            name.VerticalAlignment = VerticalAlignment.Center;
            name.Margin = new Thickness(10, 0, 8, 0);
            bar.Children.Add(name);
            var tag = Th.T(Th.Spaced("RP", 3), 10, Th.Accent(), Th.Display7);
            tag.VerticalAlignment = VerticalAlignment.Center;
            tag.Margin = new Thickness(0, 1, 0, 0);
            bar.Children.Add(tag);
            bar.Children.Add(new Border()); // заполняет остаток — за него таскается окно
            root.Children.Add(bar);

            // основная область: слева — логотип, справа — шаг
            var body = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            // Fixed 250px logo column; the step content gets the remaining width.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            var side = new Grid { Margin = new Thickness(0, 0, 0, 30) };
            var halo = new Ellipse
            {
                Width = 210, Height = 210,
                Fill = new RadialGradientBrush(
                    Color.FromArgb(85, Th.A1.R, Th.A1.G, Th.A1.B),
                    Color.FromArgb(0, Th.A1.R, Th.A1.G, Th.A1.B)),
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new ScaleTransform(),
                IsHitTestVisible = false,
            };
            // The halo breathes from 0.9 to 1.1 scale over 2.6s and back, forever. Applying the
            // same animation to X and Y keeps it round.
            var breathe = new DoubleAnimation(.9, 1.1, TimeSpan.FromSeconds(2.6))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
              EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            halo.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, breathe);
            halo.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, breathe);
            side.Children.Add(halo);
            side.Children.Add(new Image { Source = Img(), Width = 150, Height = 150 });
            var ver = Th.T("v0.8.3", 11, Th.Faint, Th.Body6);
            ver.VerticalAlignment = VerticalAlignment.Bottom;
            ver.HorizontalAlignment = HorizontalAlignment.Center;
            // The negative bottom margin lets the label sit 8px into the side grid's 30px bottom
            // margin.
            ver.Margin = new Thickness(0, 0, 0, -8);
            side.Children.Add(ver);
            body.Children.Add(side);

            var content = new Grid { Margin = new Thickness(0, 4, 30, 24) };
            Grid.SetColumn(content, 1);
            content.Children.Add(pages);
            body.Children.Add(content);

            // DragMove throws when the left button is no longer down. The empty catch swallows
            // that. Controls that mark mouse-down as handled never reach this handler.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            KeyDown += (s, e) =>
            {
                // Calls the Click delegate directly, so Enter acts as if the current primary
                // button was pressed. Nothing happens when there is no primary button or no
                // handler.
                if (e.Key == Key.Return && primaryNow != null && primaryNow.Click != null) primaryNow.Click();
                if (e.Key == Key.Escape && !busy) Close();
            };
            // Catches every close path while busy, including Alt+F4 and Close() calls from page
            // buttons.
            Closing += (s, e) => { if (busy) e.Cancel = true; };

            ShowPage(installer ? WelcomeInstall() : WelcomeUninstall());
        }

        /// <summary>
        /// Loads the embedded icon.png on first use. OnLoad reads the whole stream during EndInit.
        /// Freeze makes the bitmap immutable, so the same instance can back the window icon and
        /// both logo images.
        /// </summary>
        static BitmapImage Img()
        {
            if (imgCache != null) return imgCache;
            var b = new BitmapImage();
            b.BeginInit();
            b.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.png");
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.EndInit();
            b.Freeze();
            return imgCache = b;
        }

        /// <summary>
        /// Makes a blurred radial blob at top-left, offset by (x, y). It drifts 60px right and 40px
        /// up and back. Its Y cycle is 0.8 of the X cycle, e.g. 26s and 20.8s for the second glow,
        /// so the path does not repeat in step. Hit testing is off, so clicks reach the window
        /// beneath.
        /// </summary>
        static UIElement Glow(Color c, double size, double x, double y, double op, double sec)
        {
            var e = new Ellipse
            {
                Width = size, Height = size,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Opacity = op,
                IsHitTestVisible = false,
                Fill = new RadialGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(200, c.R, c.G, c.B), 0),
                        new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), .65),
                    }),
                Effect = new BlurEffect { Radius = 60 },
            };
            var tr = new TranslateTransform(x, y);
            e.RenderTransform = tr;
            tr.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(x, x + 60, TimeSpan.FromSeconds(sec))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                  EasingFunction = new SineEase() });
            tr.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(y, y - 40, TimeSpan.FromSeconds(sec * .8))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                  EasingFunction = new SineEase() });
            return e;
        }

        // Кнопки свернуть/закрыть окно — как в Steam: только иконка, круглый фон.
        UIElement WinBtn(string geo, bool close, Action a)
        {
            // Path data is drawn in a 24-unit box. Stretch.None keeps those coordinates, and the
            // 0.625 scale shrinks the icon to 15px around its centre.
            var icon = new Path
            {
                Data = Geometry.Parse(geo),
                Stroke = Th.Muted,
                StrokeThickness = 1.7,
                Width = 24, Height = 24,
                Stretch = Stretch.None,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new ScaleTransform(.625, .625), // 15/24
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var b = new Border
            {
                Width = 34, Height = 30,
                CornerRadius = new CornerRadius(10),
                Background = Brushes.Transparent,
                Child = icon,
                Cursor = Cursors.Hand,
                Margin = new Thickness(2, 0, 0, 0),
            };
            b.MouseEnter += (s, e) =>
            {
                // Close turns red with a white icon on hover; minimize gets the lighter glass
                // fill.
                b.Background = close ? Th.Bad : Th.GlassHi;
                icon.Stroke = close ? Brushes.White : Th.Text;
            };
            b.MouseLeave += (s, e) =>
            {
                b.Background = Brushes.Transparent;
                icon.Stroke = Th.Muted;
            };
            b.MouseLeftButtonDown += (s, e) => e.Handled = true; // не начать drag окна
            // The action runs on button-up. The handled mouse-down also keeps it from reaching the
            // window's DragMove.
            b.MouseLeftButtonUp += (s, e) => { e.Handled = true; a(); };
            return b;
        }

        /// <summary>
        /// Replaces the page and starts it transparent and 10px low. Th.Anim then takes opacity to
        /// 1 over 450 and the offset to 0 over 500, so each step fades and slides up.
        /// </summary>
        void ShowPage(UIElement page)
        {
            pages.Children.Clear();
            var t = new TranslateTransform(0, 10);
            page.RenderTransform = t;
            page.Opacity = 0;
            pages.Children.Add(page);
            Th.Anim(page, OpacityProperty, 1, 450);
            Th.Anim(t, TranslateTransform.YProperty, 0, 500);
        }

        /// <summary>
        /// Small uppercase label above the heading, letter-spaced and in the accent colour.
        /// </summary>
        static TextBlock Eyebrow(string s)
        {
            var t = Th.T(Th.Spaced(s.ToUpperInvariant(), 3), 10, Th.Accent(), Th.Display7);
            t.Margin = new Thickness(0, 4, 0, 12);
            return t;
        }

        static TextBlock Heading(string s)
        {
            var t = Th.T(s, 21, Th.Text, Th.Display);
            t.LineHeight = 29;
            return t;
        }

        static TextBlock Sub(string s)
        {
            var t = Th.T(s, 12.5, Th.Muted, Th.Body5);
            t.Margin = new Thickness(0, 10, 0, 0);
            t.LineHeight = 19;
            return t;
        }

        // Страница = содержимое сверху + нижняя строка кнопок, прибитая к низу.
        static Grid Page(UIElement top, UIElement bottom)
        {
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.Children.Add(top);
            Grid.SetRow(bottom, 1);
            g.Children.Add(bottom);
            return g;
        }

        /// <summary>
        /// Right-aligned row in the given order, with a 10px left gap on every button but the
        /// first. Callers pass the primary button last so it sits at the right edge.
        /// </summary>
        static StackPanel Buttons(params Btn[] bs)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            for (int i = 0; i < bs.Length; i++)
            {
                if (i > 0) bs[i].Margin = new Thickness(10, 0, 0, 0);
                p.Children.Add(bs[i]);
            }
            return p;
        }

        UIElement WelcomeInstall()
        {
            // A non-null version switches the page to update wording, both in the eyebrow and on
            // the main button.
            var current = Core.InstalledVersion();

            var col = new StackPanel();
            col.Children.Add(Eyebrow(current != null ? "Обновление · сейчас v" + current : "Установка"));
            col.Children.Add(Heading("Лаунчер\nDalnefen RP"));
            col.Children.Add(Sub("Сам скачает и обновит игру. " +
                "Новости сервера и вход — в одном окне."));

            // папка установки
            var pathRow = new Border
            {
                Background = Th.Glass, BorderBrush = Th.Stroke,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 20, 0, 10),
            };
            var row = new DockPanel();

            var browse = Th.T("Изменить", 11.5, Th.Accent(), Th.Body7);
            browse.Cursor = Cursors.Hand;
            browse.VerticalAlignment = VerticalAlignment.Center;
            browse.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(browse, Dock.Right);
            row.Children.Add(browse);

            var info = new StackPanel();
            info.Children.Add(Th.T("Папка установки", 11, Th.Muted, Th.Body5));
            // Shows the normalized path. `dir` itself is only normalized when the picker sets it
            // or when RunInstall runs.
            var ptxt = Th.T(Core.Normalize(dir), 12.5, Th.Text, Th.Body6);
            ptxt.TextWrapping = TextWrapping.NoWrap;
            ptxt.TextTrimming = TextTrimming.CharacterEllipsis;
            info.Children.Add(ptxt);
            row.Children.Add(info);

            pathRow.Child = row;

            // вся плашка реагирует на наведение, не только кнопка
            pathRow.MouseEnter += (s, e) => pathRow.BorderBrush = Th.StrokeHi;
            pathRow.MouseLeave += (s, e) => pathRow.BorderBrush = Th.Stroke;
            // Handled so that clicking the link does not start a window drag.
            browse.MouseLeftButtonDown += (s, e) => e.Handled = true;
            browse.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                // The picker opens at the parent of the current normalized folder. A confirmed
                // choice is normalized, stored in `dir` and shown. A cancel changes nothing.
                using (var d = new System.Windows.Forms.FolderBrowserDialog()
                {
                    Description = "Куда установить Dalnefen RP (будет создана папка «Dalnefen RP»)",
                    SelectedPath = System.IO.Path.GetDirectoryName(Core.Normalize(dir)),
                })
                    if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        dir = Core.Normalize(d.SelectedPath);
                        ptxt.Text = dir;
                    }
            };
            col.Children.Add(pathRow);

            // Defaults to on. Its Value is read when the button is clicked, not when the page is
            // built.
            var desk = new Toggle("Ярлык на рабочем столе", null, true);
            col.Children.Add(desk);

            var next = new Btn(current != null ? "Обновить" : "Установить", style: "primary");
            var bottom = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
            var brand = Th.T("rp-server.example", 10.5, Th.Faint, Th.Body5);
            brand.VerticalAlignment = VerticalAlignment.Center;
            var btns = Buttons(next);
            DockPanel.SetDock(btns, Dock.Right);
            bottom.Children.Add(btns);
            // Added last, so it fills the space to the left of the docked buttons.
            bottom.Children.Add(brand); // заполняет остаток слева

            // Enter and the button share this handler through primaryNow.
            next.Click = () => RunInstall(desk.Value);
            primaryNow = next;
            return Page(col, bottom);
        }

        /// <summary>
        /// Shows the progress page and clears primaryNow so Enter cannot start a second run. It
        /// sets busy and normalizes `dir` once, so the install and the done page use the same path.
        /// The continuation is scheduled on the UI context captured here, so it can touch controls
        /// and reset busy.
        /// </summary>
        void RunInstall(bool desktop)
        {
            var pv = new ProgressView(installer ? "Устанавливаем" : "Удаляем");
            ShowPage(pv.Root);
            primaryNow = null;
            busy = true;

            var pt = Core.Normalize(dir);
            Task.Run(() => Core.Install(pt, desktop, pv.Report))
                .ContinueWith(t =>
                {
                    busy = false;
                    if (t.Exception != null)
                        ShowPage(Error(t.Exception.InnerException ?? t.Exception, () => RunInstall(desktop)));
                    else
                    {
                        // Finish first, then wait 450ms, so the completed progress state is
                        // visible before the page switches.
                        pv.Finish();
                        DelayThen(450, () => ShowPage(DoneInstall(pt)));
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Success page for installs. Its primary button launches the installed launcher from the
        /// given path and then closes.
        /// </summary>
        UIElement DoneInstall(string path)
        {
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(Check());
            col.Children.Add(Heading("Готово"));
            col.Children.Add(Sub("Лаунчер установлен. Запустите его — он сам " +
                "скачает игру и дальше будет обновляться сам."));

            var launch = new Btn("Запустить", style: "primary");
            var close = new Btn("Закрыть", style: "ghost");
            launch.Click = () =>
            {
                // A launch failure is ignored; the window closes either way.
                try { Core.Launch(path); } catch { }
                Close();
            };
            close.Click = Close;
            primaryNow = launch;
            return Page(col, Buttons(close, launch));
        }

        /// <summary>
        /// Uninstall confirmation. Settings removal defaults to off. Cancel (ghost) is on the left
        /// and the danger-styled delete button on the right is the Enter target.
        /// </summary>
        UIElement WelcomeUninstall()
        {
            var col = new StackPanel();
            col.Children.Add(Eyebrow("Удаление"));
            col.Children.Add(Heading("Удалить\nDalnefen RP?"));
            col.Children.Add(Sub("Лаунчер и ярлыки будут удалены. Скачанная игра и " +
                "ваш аккаунт остаются."));

            var data = new Toggle("Удалить настройки лаунчера",
                "Игру и аккаунт это не затрагивает", false);
            data.Margin = new Thickness(0, 20, 0, 0);
            col.Children.Add(data);

            var next = new Btn("Удалить", style: "danger");
            var bottom = Buttons(new Btn("Отмена", style: "ghost") { Click = Close }, next);

            next.Click = () => RunUninstall(data.Value);
            primaryNow = next;
            return Page(col, bottom);
        }

        /// <summary>
        /// Same flow as RunInstall but calls Core.Uninstall with `dir` as held. The success page is
        /// built inline after the same 450ms pause.
        /// </summary>
        void RunUninstall(bool data)
        {
            var pv = new ProgressView("Удаляем");
            ShowPage(pv.Root);
            primaryNow = null;
            busy = true;
            Task.Run(() => Core.Uninstall(dir, data, pv.Report))
                .ContinueWith(t =>
                {
                    busy = false;
                    if (t.Exception != null)
                        ShowPage(Error(t.Exception.InnerException ?? t.Exception, () => RunUninstall(data)));
                    else
                    {
                        pv.Finish();
                        DelayThen(450, () =>
                        {
                            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                            col.Children.Add(Check());
                            col.Children.Add(Heading("Dalnefen RP\nудалён"));
                            // The closing text depends on whether launcher settings were removed
                            // too.
                            col.Children.Add(Sub(data
                                ? "Всё удалено."
                                : "Настройки лаунчера сохранены. Игра и аккаунт на месте."));
                            var done = new Btn("Закрыть", style: "primary");
                            done.Click = Close;
                            primaryNow = done;
                            ShowPage(Page(col, Buttons(done)));
                        });
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Shows the message and makes Retry the Enter target; Close stays available since busy is
        /// already false.
        /// </summary>
        UIElement Error(Exception ex, Action retry)
        {
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var x = new Border
            {
                Width = 56, Height = 56,
                CornerRadius = new CornerRadius(18),
                Background = Th.B("#26FF4D6A"),
                BorderBrush = Th.B("#66FF4D6A"),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 16),
                Child = new TextBlock
                {
                    Text = "!", FontSize = 24, Foreground = Th.Bad,
                    FontFamily = Th.Display, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            col.Children.Add(x);
            col.Children.Add(Heading("Не получилось"));
            // Access and IO errors get a hint to close the running program before the raw message.
            // Other exceptions show only their message. An AggregateException with no inner
            // exception falls into the second case.
            var msg = ex is UnauthorizedAccessException || ex is IOException
                ? "Файл занят или нет доступа. Закройте Dalnefen RP и попробуйте снова.\n\n" + ex.Message
                : ex.Message;
            col.Children.Add(Sub(msg));

            var retryBtn = new Btn("Повторить", style: "primary");
            var closeBtn = new Btn("Закрыть", style: "ghost");
            retryBtn.Click = retry;
            closeBtn.Click = Close;
            primaryNow = retryBtn;
            return Page(col, Buttons(closeBtn, retryBtn));
        }

        /// <summary>
        /// Tick-mark badge that scales in with an overshoot while the tick draws itself.
        /// </summary>
        static UIElement Check()
        {
            // круг с галочкой — рисованный чек, как в Steam
            var grid = new Grid { Width = 56, Height = 56, HorizontalAlignment = HorizontalAlignment.Left,
                                  Margin = new Thickness(0, 0, 0, 16) };
            grid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(18),
                Background = Th.Accent(45),
                Effect = new DropShadowEffect { Color = Th.A1, BlurRadius = 30, ShadowDepth = 0, Opacity = .5 },
            });
            var mark = new Path
            {
                Data = Geometry.Parse("M17,29 L25,37 L40,20"),
                Stroke = Th.OnAccent,
                StrokeThickness = 4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeDashArray = new DoubleCollection { 12, 12 },
                StrokeDashOffset = 12,
            };
            var a = new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(520)) 
            { 
                BeginTime = TimeSpan.FromMilliseconds(180),
                EasingFunction = Th.Ease
            };
            mark.BeginAnimation(Shape.StrokeDashOffsetProperty, a);
            grid.Children.Add(mark);
            // Scales about (28, 28), the centre of the 56px grid. It grows from 0.6 to 1 over
            // 420ms, and the BackEase amplitude of 0.5 overshoots slightly before settling.
            grid.RenderTransform = new ScaleTransform(.6, .6, 28, 28);
            var s = new DoubleAnimation(.6, 1, TimeSpan.FromMilliseconds(420))
            { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .5 } };
            grid.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, s);
            grid.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, s);
            return grid;
        }

        /// <summary>Скриншотный режим для проверки вида: идёт до страницы и выходит.</summary>
        public void Shot(string file, string page)
        {
            // Hooks ContentRendered, so it must be called before the window first renders.
            // "progress" shows sample progress, "done" shows the done page (the uninstall welcome
            // page in uninstall mode), and "error" shows a sample error. Any other value keeps the
            // first page.
            ContentRendered += (s, e) =>
            {
                if (page == "progress")
                {
                    var pv = new ProgressView(installer ? "Устанавливаем" : "Удаляем");
                    ShowPage(pv.Root);
                    // Reports the sample status 300ms in, so the progress page exists and has
                    // started its entry animation.
                    DelayThen(300, () => pv.Report("Распаковка файлов…", .62, "81 МБ из 131 МБ"));
                }
                if (page == "done") ShowPage(installer ? DoneInstall(dir) : WelcomeUninstall());
                if (page == "error") ShowPage(Error(new Exception("Пример ошибки для проверки вида."), () => { }));
                // 1700ms lets the page's fade and slide and the badge animations finish before the
                // capture.
                DelayThen(1700, () =>
                {
                    var dpi = VisualTreeHelper.GetDpi(this);
                    // Renders at physical pixels. At 150% scaling a 700-unit width becomes 1050
                    // pixels at 144 dpi.
                    var src = new RenderTargetBitmap(
                        (int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY),
                        96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
                    src.Render(this);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(src));
                    using (var fs = File.Create(file)) enc.Save(fs);
                    // busy is never set in this mode, so the Closing handler lets this close go
                    // through.
                    Close();
                });
            };
        }

        /// <summary>
        /// One-shot delay. The DispatcherTimer runs its tick on the dispatcher thread that created
        /// it and stops itself before calling the action, so the action runs once.
        /// </summary>
        void DelayThen(int ms, Action a)
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += (s, e) => { t.Stop(); a(); };
            t.Start();
        }
    }
}
