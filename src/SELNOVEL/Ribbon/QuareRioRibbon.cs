/*
 * Builds a QuareRio ribbon tab in AutoCAD holding one Gravity Network panel of large buttons, each
 * of which sends a command string to the active document. Initialize subscribes to
 * Application.Idle and also tries at once, and every idle event tries again because the ribbon may
 * not exist yet. Looking up the tab and the panel by Id keeps these repeated attempts from adding
 * duplicates. Terminate only removes the idle handler and leaves the tab in place. One shared
 * handler instance serves every button and reads the command from the clicked button.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
namespace QuareRio.SELNOVEL.Ribbon
{
    internal static partial class QuareRioRibbon
    {
        private const string TabId = "QUARERIO_RIBBON_TAB";
        private const string GravityPanelId = "QUARERIO_GRAVITY_NETWORK_PANEL";

        /// <summary>
        /// Guards against subscribing the idle handler twice when Initialize is called more than
        /// once.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// Message of the last failed attempt, kept so that an identical failure on each idle event
        /// is reported only once.
        /// </summary>
        private static string _lastError;

        internal static void Initialize()
        {
            if (!_subscribed)
            {
                Application.Idle += OnApplicationIdle;
                _subscribed = true;
            }

            TryCreateRibbonSafely();
        }

        internal static void Terminate()
        {
            if (!_subscribed)
            {
                return;
            }

            Application.Idle -= OnApplicationIdle;
            _subscribed = false;
        }

        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            TryCreateRibbonSafely();
        }

        private static void TryCreateRibbonSafely()
        {
            // A success clears the remembered error, so the same message is printed again if it
            // recurs later.
            try
            {
                TryCreateRibbon();
                _lastError = null;
            }
            catch (System.Exception ex)
            {
                // Idle fires repeatedly, so without this check the same error would flood the
                // command line.
                if (string.Equals(_lastError, ex.Message, StringComparison.Ordinal))
                {
                    return;
                }

                _lastError = ex.Message;
                // With no active document the message is dropped, but it is still remembered.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\nQuareRio Ribbon initialization will retry: " + ex.Message);
            }
        }

        private static bool TryCreateRibbon()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;

            // ComponentManager.Ribbon is null until the ribbon has been created, and returning
            // here leaves the next idle event to retry.
            if (ribbon == null)
            {
                return false;
            }

            // The tab and the panel are found by Id, so an existing tab is reused and only the
            // missing pieces are added.
            RibbonTab tab = ribbon.Tabs.FirstOrDefault(x => x.Id == TabId);

            if (tab == null)
            {
                tab = new RibbonTab
                {
                    Id = TabId,
                    Title = "QuareRio"
                };

                ribbon.Tabs.Add(tab);
            }

            // Panels without a Source are skipped rather than dereferenced.
            bool alreadyExists = tab.Panels.Any(x =>
                x.Source != null && x.Source.Id == GravityPanelId);

            if (alreadyExists)
            {
                return true;
            }

            AddGravityNetworkPanel(tab);

            return true;
        }

        private static void AddGravityNetworkPanel(RibbonTab tab)
        {
            var source = new RibbonPanelSource
            {
                Id = GravityPanelId,
                Title = "Gravity Network"
            };

            var panel = new RibbonPanel
            {
                Source = source
            };

            // Each command string ends in a space, which submits it on the AutoCAD command line as
            // pressing Enter would.
            source.Items.Add(CreateLargeButton(
                "QUARERIO_MTC_BUTTON",
                "Center Manhole\nText",
                "LANBETRO-MTC ",
                "mtc",
                "Center Manhole Text",
                "Centers drawing TEXT and MTEXT on unique manhole circle centers or available block insertion points. Press F1 for detailed help."
            ));

            source.Items.Add(CreateLargeButton(
                "QUARERIO_PDE_BUTTON",
                "Export CSV",
                "LANBETRO-PDE ",
                "export_csv",
                "Export CSV",
                "Extracts gravity-network data from the current drawing and exports it using the QuareRio CSV schema. Press F1 for detailed help."
            ));

            source.Items.Add(CreateLargeButton(
                "QUARERIO_GPN_CSV_BUTTON",
                "Build From\nCSV",
                "LANBETRO-GPN-CSV ",
                "build_csv",
                "Build From CSV",
                "Builds a Civil 3D gravity network, alignments, profiles, profile views, and data bands from an existing QuareRio CSV file. Press F1 for detailed help."
            ));

            source.Items.Add(CreateLargeButton(
                "QUARERIO_GPN_DRAWING_BUTTON",
                "Build Main\nNetwork",
                "LANBETRO-GPN-DRAWING ",
                "build_drawing",
                "Build Main Network",
                "Extracts the current drawing and builds the main Civil 3D gravity network using the validated QuareRio CSV workflow, including alignments, profiles, profile views, and data bands. Press F1 for detailed help."
            ));

            source.Items.Add(CreateLargeButton(
                "QUARERIO_GPN_LATERALS_BUTTON",
                "Build\nLaterals",
                "LANBETRO-GPN-LATERALS ",
                "laterals",
                "Build Laterals",
                "Maps lateral blocks and directed connection polylines, then creates connected Civil 3D lateral structures and pipes inside the selected existing gravity network. An existing network, Parts List, and rim surface are required. Press F1 for detailed help."
            ));

            source.Items.Add(CreateLargeButton(
                "QUARERIO_GPN_VALIDATE_BUTTON",
                "Validate\nNetwork",
                "LANBETRO-GPN-VALIDATE ",
                "validate",
                "Validate Network",
                "Runs read-only Gravity Sewer QA Design checks for minimum slope and cover on the selected Civil 3D network. Press F1 for detailed help."
            ));

            source.Items.Add(CreateLargeButton(
                "QUARERIO_HELP_BUTTON",
                "QuareRio\nHelp",
                "INFHELP ",
                "help",
                "QuareRio Help",
                "Opens the offline QuareRio Help home page."
            ));

            source.Items.Add(CreateLargeButton(
                "QUARERIO_LICENSE_BUTTON",
                "License",
                "LANBETRO-LICENSE ",
                "license",
                "QuareRio License",
                "Shows trial status, Machine ID, purchase options, and offline activation."
            ));

            source.Items.Add(CreateLargeButton(
                "QUARERIO_ABOUT_BUTTON",
                "About",
                "LANBETRO-ABOUT ",
                "about",
                "About QuareRio LANBETRO-GPN",
                "Shows product, version, developer, and copyright information."
            ));

            tab.Panels.Add(panel);
        }


        private static RibbonButton CreateLargeButton(
            string id,
            string text,
            string command,
            string imageName,
            string tooltipTitle,
            string tooltipText)
        {
            // The tooltip shows the trimmed command name, for example LANBETRO-MTC without its
            // trailing space.
            var tooltip = new RibbonToolTip
            {
                Title = tooltipTitle,
                Content = tooltipText,
                Command = command.Trim()
            };

            // An image name such as "mtc" becomes mtc_16.png and mtc_32.png, and the untrimmed
            // command goes into CommandParameter, where the shared handler reads it back.
            var button = new RibbonButton
            {
                Id = id,
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                Image = LoadImage(imageName + "_16.png"),
                LargeImage = LoadImage(imageName + "_32.png"),
                CommandParameter = command,
                CommandHandler = RibbonCommandHandler.Instance,
                ToolTip = tooltip
            };

            return button;
        }


        /// <summary>
        /// Paints a disc with a ring outline: the first ellipse, enlarged by outline on each side,
        /// is filled with the outline brush, and the second, at the plain radius, covers its
        /// middle, so only a band outline wide stays visible. Both calls pass a null pen, so no
        /// stroke is added.
        /// </summary>
        private static void DrawNode(
            DrawingContext dc,
            System.Windows.Point center,
            double radius,
            double outline,
            Brush outlineBrush,
            Brush fillBrush)
        {
            dc.DrawEllipse(
                outlineBrush,
                null,
                center,
                radius + outline,
                radius + outline);

            dc.DrawEllipse(
                fillBrush,
                null,
                center,
                radius,
                radius);
        }

        /// <summary>
        /// This single instance is shared by every button, so it keeps no state of its own.
        /// </summary>
        private sealed class RibbonCommandHandler : ICommand
        {
            internal static readonly RibbonCommandHandler Instance = new RibbonCommandHandler();

            public bool CanExecute(object parameter)
            {
                // Buttons are disabled while no drawing is open, since Execute sends the command
                // to the active document.
                return Application.DocumentManager.MdiActiveDocument != null;
            }

            public void Execute(object parameter)
            {
                // The parameter is expected to be the clicked button, and anything else, or a
                // button with no command, does nothing.
                var button = parameter as RibbonButton;

                string command =
                    button?.CommandParameter as string;

                if (string.IsNullOrWhiteSpace(command))
                {
                    return;
                }

                // Sends the command as if typed: it activates the document, does not wrap up an
                // inactive one, and echoes the command.
                Application.DocumentManager.MdiActiveDocument
                    .SendStringToExecute(command, true, false, true);
            }

            public event EventHandler CanExecuteChanged
            {
                // Linking to RequerySuggested makes WPF re-check CanExecute on its own, so the
                // buttons become enabled once a document opens.
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }
        }
    }
}
