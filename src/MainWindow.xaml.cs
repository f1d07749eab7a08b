/*
 * Hosts the client's two top-level views: a sign-in and registration screen, and a shell whose
 * Host control shows one page at a time. The constructor fills the server box from the API client,
 * subscribes to SignedOut and picks a view from HasSession. A successful sign-in saves the
 * returned tokens and switches to the shell, which then loads the profile and starts an update
 * check. Navigation buttons replace the page and clear a back stack, while Open pushes the current
 * page so Back can restore it. PageBase builds each page once, on its first Load, and shows an
 * error card with a retry button when the build fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace WebsiteManager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the constructor so pages can reach the live window; it is null until a MainWindow
        /// exists, which is why callers use ?. on it.
        /// </summary>
        public static MainWindow? Instance { get; private set; }

        public MainWindow()
        {
            InitializeComponent();
            Instance = this;
            ServerBox.Text = App.Api.Server;
            // Dispatcher.Invoke runs ShowLogin on the window's own thread, whichever thread raises
            // SignedOut.
            App.Api.SignedOut += () => Dispatcher.Invoke(ShowLogin);
            // With a stored session the login screen is skipped, and the /me request in ShowShell
            // is the first call to use that session.
            if (App.Api.HasSession) ShowShell(); else ShowLogin();
        }

        // ----- login -------------------------------------------------------

        private void ShowLogin()
        {
            ShellView.Visibility = Visibility.Collapsed;
            LoginView.Visibility = Visibility.Visible;
            // Clearing the box keeps a typed password from still being there after a sign-out.
            PasswordBox.Clear();
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            // These are fixed sample scores under an "Example report" caption, not account data;
            // the meters are rebuilt on every call.
            foreach (var (score, label) in new[] { (92, "SEO"), (78, "Speed"), (100, "Security") })
            {
                // Each 76-unit gauge is centered in a 100x100 white Border whose CornerRadius of
                // 50, half its size, makes it a circle.
                var g = Ui.Score(score, 76, "");
                g.Margin = new Thickness(0);
                g.HorizontalAlignment = HorizontalAlignment.Center;
                g.VerticalAlignment = VerticalAlignment.Center;
                var col = new StackPanel { Margin = new Thickness(0, 0, 22, 0), Width = 100 };
                col.Children.Add(new Border
                {
                    Width = 100,
                    Height = 100,
                    CornerRadius = new CornerRadius(50),
                    Background = System.Windows.Media.Brushes.White,
                    Child = g,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = System.Windows.Media.Color.FromRgb(30, 27, 75),
                        BlurRadius = 18,
                        ShadowDepth = 4,
                        Direction = 270,
                        Opacity = 0.30,
                    },
                });
                col.Children.Add(new TextBlock
                {
                    Text = label,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 0),
                });
                p.Children.Add(col);
            }
            // FromArgb with alpha 0xAA makes the white caption partly transparent.
            LoginMeters.Content = new StackPanel
            {
                Children =
                {
                    p,
                    new TextBlock
                    {
                        Text = "Example report",
                        Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromArgb(0xAA, 255, 255, 255)),
                        FontSize = 12,
                        Margin = new Thickness(0, 10, 0, 0),
                    },
                },
            };
        }

        private async void ShowShell()
        {
            LoginView.Visibility = Visibility.Collapsed;
            ShellView.Visibility = Visibility.Visible;
            // Setting IsChecked raises no Checked event when the button is already checked, as
            // after a sign-out and sign-in, so the handler is called directly to make sure a fresh
            // Websites page is built.
            NavWebsites.IsChecked = true;
            Nav_Checked(NavWebsites, new RoutedEventArgs());
            try
            {
                // A failed profile request is swallowed, and the shell stays usable with blank
                // name and email labels.
                var me = await App.Api.Get("/me");
                var u = me["user"];
                UserName.Text = u["name"]?.ToString();
                UserEmail.Text = u["email"]?.ToString();
            }
            catch (ApiException) { }
            // Not awaited: it runs up to its first await and then finishes on its own.
            CheckForUpdate();
        }

        /// <summary>
        /// Filled only when a check reports an available update; while it is null, Update_Click
        /// does nothing.
        /// </summary>
        private string? updateUrl;

        private async void CheckForUpdate()
        {
            try
            {
                var u = await App.Api.Get("/app/latest?platform=windows&version=" + Api.Q(AppInfo.Version));
                // A missing or false flag ends the check quietly, and the update bar stays hidden.
                if (u["available"]?.GetValue<bool>() != true) return;
                var latest = u["latest"];
                updateUrl = latest["download_url"]?.ToString();
                // Only an explicit true counts as required; an absent flag selects the softer
                // message.
                bool required = u["required"]?.GetValue<bool>() == true;
                UpdateText.Text = required
                    ? $"Update required: version {latest["version"]} is ready. This version is no longer supported."
                    : $"Version {latest["version"]} is available ({latest["size"]}). You have {AppInfo.Version}.";
                UpdateBar.Visibility = Visibility.Visible;
            }
            catch (ApiException) { }
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            if (updateUrl != null) OpenUrl(updateUrl);
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            LoginError.Visibility = Visibility.Collapsed;
            string server = ServerBox.Text.Trim();
            // The address is checked and applied before the request, so the login goes to the
            // server the user typed.
            if (!Store.IsAllowedServer(server))
            { ShowLoginError("The server address must start with https://"); return; }
            App.Api.SetServer(server);
            // This blocks a second login while one is in flight; the finally block enables the
            // button again after both success and failure.
            SignInButton.IsEnabled = false;
            try
            {
                // The machine name is cut to 100 characters, so a 120-character name is sent as
                // its first 100 characters.
                var login = await App.Api.Post("/auth/login", new
                {
                    email = EmailBox.Text.Trim(),
                    password = PasswordBox.Password,
                    platform = "windows",
                    device_name = System.Environment.MachineName.Length > 100
                        ? System.Environment.MachineName.Substring(0, 100) : System.Environment.MachineName,
                });
                // The session is saved before ShowShell, whose /me request comes right after.
                App.Api.SaveSession(login["tokens"]);
                ShowShell();
            }
            catch (ApiException ex) { ShowLoginError(ex.Display); }
            finally { SignInButton.IsEnabled = true; }
        }

        /// <summary>
        /// The registration success notice reuses LoginError with its own foreground, so the error
        /// foreground is set again on every call.
        /// </summary>
        private void ShowLoginError(string text)
        {
            LoginError.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xC2, 0x26, 0x1D));
            LoginError.Text = text;
            LoginError.Visibility = Visibility.Visible;
        }
        private void ShowRegister_Click(object sender, RoutedEventArgs e) => ShowAuthMode(true);
        private void ShowSignIn_Click(object sender, RoutedEventArgs e) => ShowAuthMode(false);

        private void ShowAuthMode(bool register)
        {
            RegisterPanel.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
            SignInPanel.Visibility = register ? Visibility.Collapsed : Visibility.Visible;
            LoginTitle.Text = register ? "Create your account" : "Welcome back";
            LoginLead.Text = register
                ? "Free to create. The same account works on the website and in this app."
                : "Sign in to manage your websites, reports and credits.";
            // Hides any earlier registration message so that it does not carry over when the
            // panels are switched.
            RegMessage.Visibility = Visibility.Collapsed;
        }

        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            string server = ServerBox.Text.Trim();
            if (!Store.IsAllowedServer(server))
            { ShowRegMessage("The server address must start with https://", false); return; }
            App.Api.SetServer(server);
            RegisterButton.IsEnabled = false;
            try
            {
                // An empty code is sent as null, not as an empty string.
                string code = RegCodeBox.Text.Trim();
                var outcome = await App.Api.Post("/auth/register", new
                {
                    name = RegNameBox.Text.Trim(),
                    email = RegEmailBox.Text.Trim(),
                    password = RegPasswordBox.Password,
                    code = code.Length > 0 ? code : null,
                });
                // On success the form switches to sign-in with the email filled in, and the notice
                // goes into LoginError because ShowAuthMode has just hidden RegMessage.
                EmailBox.Text = RegEmailBox.Text.Trim();
                ShowAuthMode(false);
                LoginError.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x15, 0x80, 0x3D));
                // A next value of await_approval selects the approval notice; any other value
                // selects the confirmation-link notice.
                LoginError.Text = Fmt.S(outcome, "next") == "await_approval"
                    ? "Account created. An administrator must approve it before you can sign in."
                    : "Account created. We sent a confirmation link to " + EmailBox.Text
                      + ". Open it (check spam too), then sign in here.";
                LoginError.Visibility = Visibility.Visible;
            }
            catch (ApiException ex) { ShowRegMessage(ex.Display, false); }
            finally { RegisterButton.IsEnabled = true; }
        }

        private void ShowRegMessage(string text, bool good)
        {
            RegMessage.Foreground = new System.Windows.Media.SolidColorBrush(
                good ? System.Windows.Media.Color.FromRgb(0x15, 0x80, 0x3D)
                     : System.Windows.Media.Color.FromRgb(0xC2, 0x26, 0x1D));
            RegMessage.Text = text;
            RegMessage.Visibility = Visibility.Visible;
        }

        private void Forgot_Click(object sender, RoutedEventArgs e) => OpenWeb("/forgot-password");
        private void Terms_Click(object sender, RoutedEventArgs e) => OpenWeb("/terms");
        private void Privacy_Click(object sender, RoutedEventArgs e) => OpenWeb("/privacy");

        /// <summary>
        /// The path is joined to App.Api.Server as it is when the link is clicked.
        /// </summary>
        public static void OpenWeb(string path) => OpenUrl(App.Api.Server + path);

        /// <summary>
        /// UseShellExecute hands the URL to the shell's default handler; without it, Process.Start
        /// would try to run the URL as a program.
        /// </summary>
        public static void OpenUrl(string url) =>
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        public void ShowWallet()
        {
            // Checking a button that is already checked raises no Checked event, so the handler is
            // called directly to rebuild the Wallet page.
            if (NavWallet.IsChecked == true) Nav_Checked(NavWallet, new RoutedEventArgs());
            else NavWallet.IsChecked = true;
        }

        /// <summary>
        /// KeyEventArgs is a RoutedEventArgs, so Return in the password box can submit through the
        /// Sign in handler.
        /// </summary>
        private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        { if (e.Key == System.Windows.Input.Key.Return) SignIn_Click(sender, e); }

        private async void SignOut_Click(object sender, RoutedEventArgs e)
        {
            // If the logout request fails with an ApiException, the local session is still cleared
            // and the login view shown.
            try { await App.Api.Post("/auth/logout", null); }
            catch (ApiException) { }
            App.Api.ClearSession();
            ShowLogin();
        }

        // ----- navigation -------------------------------------------------

        private readonly Stack<UIElement> history = new Stack<UIElement>();

        /// <summary>
        /// The Host check guards against Checked firing before the Host element exists. Choosing a
        /// section clears the back stack, so Back never returns to a page from another section, and
        /// a missing or unknown tag falls back to Websites.
        /// </summary>
        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            if (Host == null || !(sender is RadioButton r)) return;
            history.Clear();
            Host.Content = (r.Tag as string) switch
            {
                "wallet" => new WalletPage(),
                "ai" => new AiPage(),
                "account" => new AccountPage(),
                "help" => new HelpPage(),
                _ => new WebsitesPage(),
            };
        }

        /// <summary>Show a page on top of the current one, with a Back button.</summary>
        public void Open(UIElement page)
        {
            // The covered page is kept as the same instance, so Back restores it with its state
            // and without a new Build, because PageBase builds only on the first Load.
            if (Host.Content is UIElement current) history.Push(current);
            Host.Content = page;
        }

        public void Back()
        {
            // With an empty stack, Back does nothing.
            if (history.Count > 0) Host.Content = history.Pop();
        }
    }

    // ------------------------------------------------------------------
    // A page that loads its data when it is first shown.
    // ------------------------------------------------------------------

    public abstract class PageBase : UserControl
    {
        /// <summary>
        /// Loaded fires again each time the control re-enters the visual tree, as when Back
        /// restores it; this flag lets only the first Load fetch data.
        /// </summary>
        private bool built;

        protected PageBase()
        {
            Loaded += async (_, _) => { if (!built) { built = true; await Reload(); } };
        }

        /// <summary>
        /// Shows a loading placeholder and then swaps in what Build returns; it is public so that a
        /// page can be refreshed on demand.
        /// </summary>
        public async Task Reload()
        {
            Content = Ui.Loading();
            try { Content = await Build(); }
            catch (Exception ex)
            {
                var (scroll, stack) = Ui.Page("Something went wrong");
                stack.Children.Add(Ui.Card(
                    Ui.Error(ex is ApiException api ? api.Display : "The page could not be shown: " + ex.Message),
                    Ui.Btn("Try again", true, async () => await Reload())));
                Content = scroll;
            }
        }

        protected abstract Task<UIElement> Build();
    }
}
