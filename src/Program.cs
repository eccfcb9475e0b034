/*
 * Entry point that creates the application object, initializes its components and runs it on a
 * single-threaded apartment thread.
 */
using System;

namespace VallaVik
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new VallaVik.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
