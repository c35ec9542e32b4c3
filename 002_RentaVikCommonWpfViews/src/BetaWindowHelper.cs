namespace RentaVik.CommonWpf.Views;
/// <summary>
/// Helper Class to Show a Beta-Dialog in the Application Software
/// </summary>
public static class BetaWindowHelper
{
	/// <summary>
	/// Process-wide flag shared by every call; IsExpired reads it.
	/// </summary>
	static bool isExpired = false;

	/// <summary>
	/// Show the Beta-Dialog in the Application
	/// </summary>
	public static void ShowBetaDialog(uint expireAfter = 0)
	{
		var dlg = new BetaWindow();

		dlg.lblMessageText.Content = "This is a Beta version!";
		dlg.lblMessageRiskText.Content = "Usage to your own risk!";
		dlg.lblMessageDistText.Content = "It is not allowed to distribute the software!";
		dlg.lblMessageWarrentyText.Content = "No warranty and no right of support when using this version!";

		isExpired = false; 

		// Blocks the caller until the notice is closed; a new window is built on every call.
		dlg.ShowDialog();
	}

	/// <summary>
	/// Is the software expired
	/// </summary>
	public static bool IsExpired { get { return isExpired; } }
}
