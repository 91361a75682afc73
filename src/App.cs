/*
 * Declares the program's WPF application class, whose constructor adds no setup beyond the base
 * Application.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace KiwoomAutoTraderUI
{
    public partial class App : Application
    {
        /// <summary>
        /// Does nothing beyond the base Application constructor.
        /// </summary>
        public App()
        {
        }
    }
}
