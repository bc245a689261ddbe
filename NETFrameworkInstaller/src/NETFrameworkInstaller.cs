/*
 * Runs as a setup custom action that installs a bundled .NET Framework when the installed v4 Full
 * version is below a required one. Install reads RequireVersion, assemblyPath and NETInstaller
 * from Context.Parameters. It compares the required number with GetNETFrameworkVersion and starts
 * the installer from the DotNet folder beside the assembly. Any failure is rethrown as an
 * InstallException that carries only the original message.
 */
namespace NETFrameworkInstaller
{
    using System;
    using System.IO;
    using System.Collections;
    using System.Configuration.Install;
    using System.ComponentModel;
    using System.Diagnostics;
    using Microsoft.Win32;

    [RunInstaller(true)]
    public class NETFrameworkInstaller : Installer
    {

        #region プロパティ

        /// <summary>
        /// コンテナです。
        /// </summary>
        private IContainer components;
        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public NETFrameworkInstaller()
        {
            InitializeComponent();
        }
        #endregion

        #region メソッド

        /// <summary>
        /// インストール規定アクションです。
        /// </summary>
        /// <param name="stateSaver">保存状態</param>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            try
            {
                // インストール対象の MSI または EXE に付加した MSI 規定項目の RequireVersion
                string requireVersion = Context.Parameters["RequireVersion"];
                // A missing or non-numeric value throws here and is wrapped below; the number must
                // be in the dot-stripped form used by GetNETFrameworkVersion.
                int ver = int.Parse(requireVersion);

                // .NET Framework のバージョンチェック処理
                int currentVersion = GetNETFrameworkVersion();

                // .NET Framework のインストーラーの実行パス
                string netInstallerPath = new FileInfo(new FileInfo(Context.Parameters["assemblyPath"]).DirectoryName + @"\DotNet\" + Context.Parameters["NETInstaller"]).FullName;

                // .NET Framework のインストーラーを実行する
                if (currentVersion < ver)
                {
                    // Process.Start returns without waiting, so setup goes on while the framework
                    // installer runs.
                    Process.Start(netInstallerPath);
                }
            }
            catch (Exception e)
            {
                throw new InstallException(e.Message);
            }
        }

        /// <summary>
        /// .NET Framework のバージョンを取得します。
        /// </summary>
        /// <returns>バージョン</returns>
        public int GetNETFrameworkVersion()
        {
            try
            {
                // Dots are stripped before conversion, so "4.8.04084" becomes 4804084; a missing
                // key makes GetValue return null, and ToString then throws.
                return Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\", "Version", "0").ToString().Replace(".", ""));
            }
            catch
            {
                // Every read or parse failure gives 0, so any positive requirement starts the
                // framework installer.
                return 0;
            }
        }

        /// <summary>
        /// 破棄を行います。
        /// </summary>
        /// <param name="disposing">破棄中</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region コンポーネント デザイナーによって生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。コードエディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
