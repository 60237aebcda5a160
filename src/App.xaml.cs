using System.Windows;

namespace KaptionCleaner;

public partial class App : Application
{
}
