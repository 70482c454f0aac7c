/*
 * Holds the one wallet model and the state machine for the open wallet as static state shared by
 * the exporter. The model is built once, when the class is first touched. Creating or opening a
 * wallet file wraps the model in a Wallet and starts a new MainState. Closing disposes that state
 * machine and clears it.
 */
using System;
using System.Windows.Forms;
using Galvira.AppBase;
using Galvira.Crypto;
using Galvira.SubFileSystem;
using Galvira.SubWallet.Model;
using Galvira.Util;
using System.IO;
using Galvira.BotWallet;

namespace SPMExporter
{
    static class Main
    {
        // Model variables.
        static WalletModel g_aModel;
        static MainState g_aMainState;

        public static readonly Guid WALLETTYPEGUID = new Guid("00000000-0000-0000-0000-000000000000");
        public const string WALLETSUFFIX = ".wlt";
        public const string WALLETDEFAULTNAME = "Wallet";

        // Model property.
        public static Galvira.SubWallet.Model.WalletModel Model
        {
            get { return g_aModel; }
        }

        // State machine property.
        public static MainState MainState
        {
            get { return g_aMainState; }
        }

        static Main()
        {
            // Initialize
            // ==========

            Console.WriteLine("SPM exporter entry point.");
            // Runs once, before any member is first used, so Model is set before CreateModel or
            // OpenModel need it.
            g_aModel = new WalletModel(null, null, "./", null);
        }
       

        public static void CreateModel(Galvira.SubFileSystem.SubFile aSubFile)
        {
            Wallet wallet;
            string strName;

            // Create Wallet.
            strName = Path.GetFileNameWithoutExtension(aSubFile.Filename);
            wallet = Wallet.CreateWallet(g_aModel, aSubFile, strName);

            // Create minimal wallet.
            wallet.CreateDefaultContent();

            // Create and start the state machine.
            g_aMainState = new MainState(wallet);
        }


        public static void OpenModel(Galvira.SubFileSystem.SubFile aSubFile)
        {
            Wallet wallet = Wallet.OpenWallet(g_aModel, aSubFile);

            // Create and start the state machine.
            g_aMainState = new MainState(wallet);
        }

        public static void CloseModel(Galvira.SubFileSystem.SubFile aSubFile)
        {
            // Stop the state machine.
            if (g_aMainState != null)
            {
                g_aMainState.Dispose();
                // Clearing the field after disposing makes a second close a no-op.
                g_aMainState = null;
            }
        }
    }
}
