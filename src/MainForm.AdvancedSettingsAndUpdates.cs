/*
 * Adds two parts to the main form: a controller that binds the menu-delay choice to its status
 * label and its Apply and Restore buttons, and a startup check for a newer version. The controller
 * asks for confirmation, runs the change on a thread-pool task, records it, then re-enables Apply
 * and calls refresh.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
namespace TorlaVo
{
    public partial class MainForm:Form
    {
        private sealed class AdvancedSettingControls
        {
            public AdvancedDebloatChoice choice;
            public Label state;
            public Button apply,restore;
            public Action refresh;
            /// <summary>
            /// Apply and Restore go through this delegate instead of calling RunChoice directly.
            /// </summary>
            public Func<bool,Task> run;
            public MainForm self;

            public void RefreshState()
            {
                try{state.Text=AdvancedDebloatStore.Status(choice);}
                catch{state.Text="Status unavailable. Review Windows access permissions.";}
                // Restore stays enabled only while a backup exists under this choice's name.
                restore.Enabled=BoostBackupStore.Exists(AdvancedDebloatStore.BackupName(choice));
            }

            public async Task RunChoice(bool undo)
            {
                if(MessageBox.Show(self,undo?"Restore your saved original menu delay?":"Set menu opening delay to 0 ms? Your original value will be saved for Restore.","Menu opening delay",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
                // Both buttons are disabled during the work to block overlapping runs. Afterwards
                // only Apply is forced back on, and refresh decides Restore.
                apply.Enabled=false;restore.Enabled=false;
                state.Text=undo?"Restoring menu delay...":"Applying menu delay...";
                try
                {
                    await Task.Run(()=>{if(undo)AdvancedDebloatStore.Restore(choice);else AdvancedDebloatStore.Apply(choice);});
                    self.RecordRecent(undo?"Original menu opening delay restored.":"Menu opening delay set to 0 ms.");
                    MessageBox.Show(self,"The saved menu delay was verified. Sign out and back in to refresh Windows.","Menu opening delay",MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
                catch(Exception ex){MessageBox.Show(self,"The change was not verified. Any saved Restore backup is retained.\n\n"+ex.Message,"Menu opening delay",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
                finally{apply.Enabled=true;refresh();}
            }

            public async void Apply(object sender,EventArgs e){await run(false);}
            public async void Restore(object sender,EventArgs e){await run(true);}
        }
        private async void CheckForNewVersionOnStartup()
        {
            // The check runs off the UI thread. The prompt appears only if a version is returned
            // and the form is still visible and not disposed.
            Version v=await Task.Run(()=>UpdateChecker.Check());
            if(v!=null && !IsDisposed && Visible)
            {
                DialogResult r=MessageBox.Show(this,"GarteMex "+v+" is available. Would you like to view the download page?","Update available",MessageBoxButtons.YesNo,MessageBoxIcon.Information);
                if(r==DialogResult.Yes)LaunchWindows("https://app-downloads.example/downloads");
            }
            // Silent when current or unavailable.
        }
    }
}
