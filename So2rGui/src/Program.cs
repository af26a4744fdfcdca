namespace So2rGui;

/// <summary>
/// The settings window's start: shows the saved configuration and writes it back on SAVE.
/// </summary>
internal static class Program
{
    [STAThread]
    internal static void Main()
    {
        Application.EnableVisualStyles();

        var load = ConfigService.LoadWithStatus();
        if (load.WarningMessage is not null)
            MessageBox.Show(load.WarningMessage, "SO2R Virtual Box", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        using var form = new SettingsForm(load.Config);
        if (form.ShowDialog() != DialogResult.OK)
            return;

        var saved = ConfigService.Save(load.Config);
        if (!saved.Succeeded)
            MessageBox.Show(saved.ErrorMessage, "SO2R Virtual Box", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
