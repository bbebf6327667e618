/*
 * Entry point: enables visual styles, registers the DevExpress bonus skins, turns on form
 * skinning, selects the "DevExpress Style" skin, then runs MainForm until it closes.
 */
using System;
using System.Windows.Forms;
using DevExpress.LookAndFeel;

namespace DBConvert
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            //Initialize our skins
            DevExpress.UserSkins.BonusSkins.Register();
            DevExpress.Skins.SkinManager.EnableFormSkins();
            UserLookAndFeel.Default.SetSkinStyle("DevExpress Style");

            Application.Run(new MainForm());
        }
    }
}
