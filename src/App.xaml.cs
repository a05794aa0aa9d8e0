using System.Windows;

namespace Updater {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
