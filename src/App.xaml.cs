using System.Windows;


namespace VallaVik
{
    public partial class App : Application
    {
    }
}
