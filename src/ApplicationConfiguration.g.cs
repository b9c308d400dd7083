using System.Windows.Forms;

// Минимальная замена сгенерированного WinForms-конфигуратором шаблону:
// helper запускается файлом gui_helper.cs.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
