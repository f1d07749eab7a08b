/*
 * Ensure reads the wallet before an AI fix and returns true only when its "available" value parses
 * as a number above zero. Otherwise it offers to open the wallet and returns false. An API error
 * is shown and also gives false.
 */
using System.Globalization;
using System.Windows;

namespace WebsiteManager;

/// <summary>The paid gate before fixing with AI: the wallet must hold credits.</summary>
public static class CreditCheck
{
    public static async Task<bool> Ensure()
    {
        try
        {
            var wallet = (await App.Api.Get("/me/wallet"))["wallet"];
            // Invariant culture reads "2.5" as 2.5 on any system locale; a missing or non-numeric
            // value counts as no credits.
            if (double.TryParse(Fmt.S(wallet, "available"), NumberStyles.Any, CultureInfo.InvariantCulture, out var available) && available > 0)
            {
                return true;
            }
            if (MessageBox.Show("Fixing with AI uses credits, and your wallet has none. Open the wallet to buy credits?",
                    "Credits needed", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                MainWindow.Instance!.ShowWallet();
            }
            return false;
        }
        catch (ApiException ex)
        {
            MessageBox.Show(ex.Display);
            return false;
        }
    }
}
