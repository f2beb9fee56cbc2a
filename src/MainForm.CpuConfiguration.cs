/*
 * Rebuilds the CPU area of the PC Boost tab as one card by moving existing controls into it: CPU
 * identity, applied state, boost selector, frequency box, mode buttons and status label. It also
 * provides a PC details dialog, a text-file system report and a base-frequency confirmation
 * dialog. All of these read the shared `hardware` detection result, and the dialogs also read the
 * `specifications` and `recommendations` text. ConfirmBase stores a user-entered base frequency
 * through savedSettings and in `hardware`, then UpdateBaseDisplay refreshes the labels, base
 * button, help text and validation from it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace TorlaVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The target tab is found by its visible text, so renaming the "PC Boost" tab makes this
        /// method return without building anything. Each moved control is detached from its old
        /// parent, placed on the card at a fixed pixel position and made visible. A control whose
        /// field is null is simply skipped.
        /// </summary>
        private void IntegrateCpuConfiguration() {
            TabPage boostTab = Pages.TabPages.Cast<TabPage>().FirstOrDefault(x=>x.Text=="PC Boost");
            if (boostTab==null) return;
            var card = new Card { Location = new Point(30,145), Size = new Size(1060,118), Tag = "cpu-configuration-card" }; boostTab.Controls.Add(card);
            // The font is set through the card's last child, which assumes LabelAt appends the new
            // label to card.Controls.
            LabelAt(card,"CPU Configuration",18,8,450,24,14,Color.White).Tag="cpu-config-title"; card.Controls[card.Controls.Count-1].Font=new Font("Segoe UI Semibold",14,FontStyle.Bold);
            LabelAt(card,"Set a Windows frequency limit and Processor Boost for this PC.",18,31,720,18,8,Color.FromArgb(169,202,231)).Tag="cpu-config-subtitle";
            // The subtitle is hidden right after it is added; its row at y=30 is used by
            // cpuIdentity and the applied label instead.
            card.Controls[card.Controls.Count-1].Visible=false;
            if (cpuIdentity!=null) { if(cpuIdentity.Parent!=null)cpuIdentity.Parent.Controls.Remove(cpuIdentity); card.Controls.Add(cpuIdentity); cpuIdentity.Location=new Point(18,30); cpuIdentity.Size=new Size(650,16); cpuIdentity.Font=new Font("Segoe UI",7.5f); cpuIdentity.Visible=true; }
            if (applied!=null) { if(applied.Parent!=null)applied.Parent.Controls.Remove(applied); card.Controls.Add(applied); applied.Location=new Point(700,30); applied.Size=new Size(340,16); applied.Font=new Font("Segoe UI Semibold",7.5f); applied.ForeColor=Color.FromArgb(119,222,255); applied.Visible=true; }
            LabelAt(card,"PROCESSOR BOOST",18,49,110,20,8,Color.FromArgb(107,187,255)).Tag="cpu-config-boost-label";
            if (boost!=null) { if(boost.Parent!=null)boost.Parent.Controls.Remove(boost); card.Controls.Add(boost); boost.Location=new Point(132,45); boost.Size=new Size(132,25); boost.Font=new Font("Segoe UI Semibold",7.5f); boost.Visible=true; }
            LabelAt(card,"MAX FREQUENCY",370,49,92,20,8,Color.FromArgb(107,187,255)).Tag="cpu-config-frequency-label";
            if (frequency!=null) { if(frequency.Parent!=null)frequency.Parent.Controls.Remove(frequency); card.Controls.Add(frequency); frequency.Location=new Point(462,45); frequency.Size=new Size(96,25); frequency.Font=new Font("Segoe UI",10); frequency.Visible=true; }
            LabelAt(card,"MHz · 0 = unlimited",564,49,138,20,8,Color.FromArgb(200,222,242)).Tag="cpu-config-units";
            // The unlimited-frequency button is looked up by its caption anywhere under the second
            // tab page, including nested containers, so a caption change leaves it where it was.
            Button unlimited = Descendants(Pages.TabPages[1]).OfType<Button>().FirstOrDefault(x=>x.Text=="No frequency ceiling"); if(unlimited!=null){ if(unlimited.Parent!=null)unlimited.Parent.Controls.Remove(unlimited); card.Controls.Add(unlimited); unlimited.Location=new Point(710,45); unlimited.Size=new Size(126,25); unlimited.Font=new Font("Segoe UI Semibold",7.5f); unlimited.Visible=true; }
            // Mode buttons are taken in the child order of `actions`, so that order decides which
            // slot each button gets.
            Button[] modeButtons = actions==null ? new Button[0] : actions.Controls.OfType<Button>().ToArray();
            // Each slot ends 8 px before the next: 18+164=182 before 190, 190+188=378 before 386,
            // and 386+188=574 before 582. The last slot ends at 770, before the status label at
            // 786.
            int[] buttonX=new[]{18,190,386,582}; int[] buttonWidth=new[]{164,188,188,188};
            // Only the first four buttons are moved; any extra buttons stay in `actions`.
            for(int i=0;i<modeButtons.Length && i<buttonX.Length;i++){ var b=modeButtons[i]; if(b.Parent!=null)b.Parent.Controls.Remove(b); card.Controls.Add(b); b.Location=new Point(buttonX[i],72); b.Size=new Size(buttonWidth[i],20); b.Font=new Font("Segoe UI Semibold",7.5f); b.Visible=true; }
            if (cpuFeedback != null) { cpuFeedback.Visible = false; }
            // The status label shares the mode-button row at x=786. AutoEllipsis truncates long
            // messages to fit its 254 px width.
            if (status != null) { if (status.Parent != null) status.Parent.Controls.Remove(status); card.Controls.Add(status); status.Location = new Point(786,72); status.Size = new Size(254,20); status.Font = new Font("Segoe UI",7f); status.AutoEllipsis = true; status.Visible = true; }
            Button details=ButtonAt(card,"View PC details",786,6,254,23,false); details.Tag="cpu-config-details"; details.Font=new Font("Segoe UI Semibold",7.5f); details.Click+=delegate{ShowComputerDetails();}; SetHelp(details,"Opens the detected system details and GarteMex's recommendations for this PC.");
            LabelAt(card,"Enabling Processor Boost may increase CPU temperature. If temperatures become excessive, switch Boost off.",18,96,1024,18,8,Color.FromArgb(200,222,242)).Tag="cpu-config-thermal-note";
            AddCustomCpuToggle(card);
            AddServiceGroupingCard(boostTab);
            // The layout pass runs after the custom toggle has been added to the card, and before
            // the whole page is compacted.
            LayoutCpuConfigurationCard(card);
            CompactPcBoostPage(boostTab);
        }
        /// <summary>
        /// A null card is ignored; otherwise the split layout is applied.
        /// </summary>
        void LayoutCpuConfigurationCard(Card card){
            if(card!=null) LayoutSplitCpuCard(card);
        }
        void ShowComputerDetails(){
            // The dialog is modal and is disposed when the using block ends. Both text panes copy
            // their text once when the dialog opens, or show a loading message if the source box
            // is null.
            using (var dialog = new Form { Text = "PC details", ClientSize = new Size(720,500), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(10,25,47), ForeColor = Color.White, Font = new Font("Segoe UI",9f) }) {
                LabelAt(dialog,"Detected details for this PC",18,14,680,26,14,Color.White);
                LabelAt(dialog,"SYSTEM DETAILS",18,50,325,18,8,Color.FromArgb(107,187,255));
                LabelAt(dialog,"RECOMMENDATIONS",365,50,335,18,8,Color.FromArgb(107,187,255));
                RichTextBox spec = new RichTextBox { Location=new Point(18,72), Size=new Size(325,350), ReadOnly=true, BorderStyle=BorderStyle.None, BackColor=Color.FromArgb(14,29,51), ForeColor=Color.FromArgb(188,211,237), Font=new Font("Segoe UI",8f), Text=specifications==null?"System details are still loading.":specifications.Text, ScrollBars=RichTextBoxScrollBars.Vertical };
                RichTextBox advice = new RichTextBox { Location=new Point(365,72), Size=new Size(335,350), ReadOnly=true, BorderStyle=BorderStyle.None, BackColor=Color.FromArgb(14,29,51), ForeColor=Color.FromArgb(188,211,237), Font=new Font("Segoe UI",8f), Text=recommendations==null?"Recommendations are still loading.":recommendations.Text, ScrollBars=RichTextBoxScrollBars.Vertical };
                dialog.Controls.Add(spec); dialog.Controls.Add(advice);
                // The button is disabled while LoadHardware is awaited, which blocks overlapping
                // refreshes. On success, both panes are recopied from the refreshed boxes. A
                // failure is shown in a message box, and finally restores the button either way.
                Button refresh = ButtonAt(dialog,"Refresh PC information",18,438,320,36,false); refresh.Click += async delegate { refresh.Enabled=false; refresh.Text="Refreshing..."; try { await LoadHardware(); spec.Text=specifications.Text; advice.Text=recommendations.Text; } catch(Exception ex){ MessageBox.Show(dialog,ex.Message); } finally { refresh.Enabled=true; refresh.Text="Refresh PC information"; } };
                // The Close button's DialogResult ends the modal loop, and making it the
                // AcceptButton lets Enter close the dialog too.
                Button done=ButtonAt(dialog,"Close",365,438,335,36,true); done.DialogResult=DialogResult.OK; dialog.AcceptButton=done; dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Nothing is written until detection has filled `hardware`. The file contains a header,
        /// the report and then a RECOMMENDATIONS section, all joined with CRLF line breaks. The
        /// save dialog asks before replacing an existing file, and write errors are shown rather
        /// than thrown.
        /// </summary>
        void SaveSystemReport() {
            if (hardware==null) { MessageBox.Show(this,"Wait for computer detection to finish first.","System report",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
            using (SaveFileDialog dialog=new SaveFileDialog { Title="Save system report", Filter="Text files (*.txt)|*.txt", FileName="GarteMex-Gaming-System-Report.txt", OverwritePrompt=true }) {
                if (dialog.ShowDialog(this)==DialogResult.OK) {
                    try { File.WriteAllText(dialog.FileName,"GARTEMEX GAMING - SYSTEM REPORT\r\n\r\n"+hardware.Report+"\r\nRECOMMENDATIONS\r\n\r\n"+hardware.Recommendations); MessageBox.Show(this,"The system report was saved.","System report",MessageBoxButtons.OK,MessageBoxIcon.Information);} catch(Exception ex){MessageBox.Show(this,"The report could not be saved. "+ex.Message,"System report",MessageBoxButtons.OK,MessageBoxIcon.Error);}
                }
            }
        }
        void UpdateBaseDisplay() {
            // For example, with BaseMHz 3600 this reads "Detected CPU: <name> · Base reference:
            // 3600 MHz"; without a base value only the name is shown.
            cpuIdentity.Text="Detected CPU: "+hardware.CpuName+(hardware.BaseMHz.HasValue?" · Base reference: "+hardware.BaseMHz.Value+" MHz":"");
            // The "Confirmed" wording depends on BaseSource starting with "Customer", which is the
            // prefix ConfirmBase writes. Any other source reads as "Verified".
            if (cpuReferenceText != null) cpuReferenceText.Text = hardware.BaseMHz.HasValue ? (hardware.BaseSource.StartsWith("Customer")?"Confirmed base: ":"Verified base: ") + hardware.BaseMHz.Value + " MHz" : "Base reference needs\nmanufacturer confirmation.";
            // The button stays enabled in both states, but its caption and help text switch
            // between applying a known base and asking for confirmation first.
            baseButton.Enabled=true; baseButton.Text=hardware.BaseMHz.HasValue?"Set Base Frequency Limit":"Confirm Base & Apply";
            SetHelp(baseButton, hardware.BaseMHz.HasValue ? "Sets the Windows maximum frequency limit to the verified base reference and turns Processor Boost off. This is a ceiling, not a fixed live clock; Windows can run below it when workload, power, or temperature requires.\nRecommendation: Try this as a reversible experiment after confirming the detected reference matches the processor specifications." : "Confirm the manufacturer's base-frequency specification, then set that Windows frequency ceiling with Processor Boost off. This cannot force a constant live clock.\nRecommendation: Check the processor or computer manufacturer's documentation before confirming.");
            UpdateCpuValidation();
        }

        void ConfirmBase() {
            // CpuKey is required because the saved base is stored under that key.
            if(hardware==null || string.IsNullOrEmpty(hardware.CpuKey)) { MessageBox.Show(this,"Wait for CPU detection or refresh the specifications first.","CPU information",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
            using (Form dialog=new Form { Text="Confirm CPU base frequency", ClientSize=new Size(580,285), StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, BackColor=BackColor, ForeColor=Color.White, Font=Font }) {
                LabelAt(dialog,hardware.CpuName,20,16,540,44,12,Color.White);
                LabelAt(dialog,"Enter the base frequency from the CPU manufacturer's specification.\nWindows-reported current and maximum speeds are not guaranteed base frequencies.\nFor CPUs with different core types, choose the intended reference.\nThis saves the reference only; it does not apply a power setting.",20,67,540,89,10,Color.FromArgb(179,199,223));
                // The box is prefilled with the known base, or 0 if there is none. Its range is
                // 0–10000 in steps of 100, so the 100 MHz lower bound is checked on click rather
                // than by the control.
                var input=new NumericUpDown { Location=new Point(20,169), Size=new Size(200,35), Minimum=0, Maximum=10000, Increment=100, Value=hardware.BaseMHz??0, Font=new Font("Segoe UI",16) };
                dialog.Controls.Add(input); LabelAt(dialog,"MHz",235,173,80,30,12,Color.White);
                var ok=ButtonAt(dialog,"Save base reference",20,228,260,38,true);
                // Values under 100, including the default 0, are rejected and the dialog stays
                // open. When savedSettings is null the base is kept only in memory. DialogResult
                // is set only after every step succeeds, so a save error leaves the dialog open.
                ok.Click+=delegate { if(input.Value<100m) { MessageBox.Show(dialog,"Enter a base frequency from 100 to 10000 MHz."); return; } try { uint mhz=(uint)input.Value; if(savedSettings!=null) savedSettings.SaveBase(hardware.CpuKey,mhz); hardware.BaseMHz=mhz; hardware.BaseSource="Customer-confirmed base frequency"; dialog.DialogResult=DialogResult.OK; } catch(Exception ex) { MessageBox.Show(dialog,"Could not save the base frequency: "+ex.Message); } };
                var cancel=ButtonAt(dialog,"Cancel",295,228,260,38,false); cancel.DialogResult=DialogResult.Cancel; dialog.AcceptButton=ok; dialog.CancelButton=cancel;
                // Only a successful save refreshes the display; Cancel or closing the window
                // changes nothing.
                if(dialog.ShowDialog(this)==DialogResult.OK) UpdateBaseDisplay();
            }
        }
    }
}
