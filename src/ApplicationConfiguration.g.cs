using System.Windows.Forms;

// Минимальная замена сгенерированного WinForms-конфигуратором шаблону:
// helper запускается файлом gui_helper.cs.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP3_0_OR_GREATER
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
