/*
 * WPF application class whose empty constructor adds no startup behavior.
 */
using System.Windows;

namespace RadioProgrammer
{
    public partial class App : Application
    {
        public App()
        {
        }
    }
}
