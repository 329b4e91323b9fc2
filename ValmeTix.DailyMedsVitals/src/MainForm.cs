/*
 * Builds the cloud-backup manager window and its small confirmation and recovery-code dialogs, and
 * restores the newest encrypted cloud backup. It also holds helpers for clinician contacts. Cloud
 * calls run on a worker thread through EncryptedAction, which shares the cloudBackupRunning flag
 * with the restore path and the dialogs' closing guard, so only one cloud operation runs at a
 * time. Dialogs come from BackupDialog, which sizes them to the screen and refits their children;
 * ThemeControl and then StyleCloudBackupDialog color them. A restore writes the snapshot to the
 * store, rereads settings, and then rebuilds the dependent views in order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ValmeTix.DailyMedsVitals {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Returns true only when the action finishes without throwing, and false when the app is
        /// busy or the action fails. The action runs on a thread-pool thread, so it must not touch
        /// controls; label updates happen after the await.
        /// </summary>
        async Task<bool> EncryptedAction(Action action,Label message,bool interactive=true){
            // These are the same five busy flags the restore path checks, so a cloud call never
            // overlaps a save, sync, automatic backup or environmental job.
            if(cloudBackupRunning||cloudSyncRunning||automaticBackupRunning||environmentalBackfillRunning||environmentalRunning){
                if(interactive)AppDialog.Show(Form.ActiveForm ?? this,"Wait for the current save, synchronization or backup to finish.","Cloud backup");
                return false;
            }
            // The flag is set before the await so a second click during the work is rejected. The
            // finally clears it even on failure, and it also blocks backup dialogs from closing.
            cloudBackupRunning=true;
            if(message!=null&&!message.IsDisposed)message.Text="Working...";
            try{
                await Task.Run(action);
                // The window may have closed during the await, so every label write first checks
                // for disposal.
                if(!IsDisposed&&!Disposing&&message!=null&&!message.IsDisposed)message.Text="Completed.";
                return true;
            }catch(Exception exception){
                if(!IsDisposed&&!Disposing){
                    if(message!=null&&!message.IsDisposed)message.Text=exception.Message;
                    else if(encryptedBackupStatus!=null&&!encryptedBackupStatus.IsDisposed)encryptedBackupStatus.Text="Cloud backup needs attention: "+exception.Message;
                    if(interactive)AppDialog.Show(Form.ActiveForm ?? this,exception.Message,"Cloud backup");
                }
                return false;
            }finally{cloudBackupRunning=false;}
        }
        /// <summary>
        /// Returns a form that has not been shown, and the caller must dispose it. The size is
        /// capped by the screen's working area, so a 1366x680 area gives an 820x680 dialog.
        /// </summary>
        Form BackupDialog(string title,out FlowLayoutPanel content){
            var area=Screen.FromControl(this).WorkingArea;
            var f=new Form{Text=title,StartPosition=FormStartPosition.CenterParent,Size=new Size(Math.Min(820,area.Width),Math.Min(720,area.Height)),
                MinimumSize=new Size(Math.Min(480,area.Width),Math.Min(420,area.Height)),ShowInTaskbar=false,AutoScaleMode=AutoScaleMode.Dpi};
            // Text is at least 16 points. The font is disposed together with the form because the
            // form does not dispose a font assigned to it.
            var dialogFont=new Font(Font.FontFamily,Math.Max(16,Font.Size));
            f.Font=dialogFont;
            f.Disposed+=delegate{dialogFont.Dispose();};
            content=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(16)};
            f.Controls.Add(content);
            // Closing is refused while any cloud operation holds the flag, even one started from
            // another window, so a running action can still write to this dialog's labels.
            f.FormClosing+=delegate(object sender,FormClosingEventArgs e){if(cloudBackupRunning)e.Cancel=true;};
            // The out parameter is copied into a local because C# anonymous methods cannot capture
            // out parameters.
            var itemsPanel=content;
            f.Shown+=delegate{FitCloudBackupContent(itemsPanel);};
            content.ClientSizeChanged+=delegate{FitCloudBackupContent(itemsPanel);};
            // Keeps text boxes and list boxes at the panel width minus 55, and caps label width to
            // the same value, never below 200. For example, a 700-pixel panel gives 645.
            f.Resize+=delegate{
                foreach(Control child in itemsPanel.Controls){
                    if(child is Label)child.MaximumSize=new Size(Math.Max(200,itemsPanel.ClientSize.Width-55),0);
                    else if(child is TextBox||child is ListBox)child.Width=Math.Max(200,itemsPanel.ClientSize.Width-55);
                }
            };
            return f;
        }
        void FitCloudBackupContent(FlowLayoutPanel content){
            // Leaves room for the vertical scroll bar plus 40 pixels. A 600-pixel client width
            // with a 17-pixel scroll bar gives 543, with a floor of 120.
            var width=Math.Max(120,content.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-40);
            // Text boxes and list boxes get a fixed width. Every other child gets a maximum width
            // with height 0, meaning unlimited height, so auto-sized labels wrap.
            foreach(Control child in content.Controls)if(child is TextBox||child is ListBox)child.Width=width;else child.MaximumSize=new Size(width,0);
        }
        /// <summary>
        /// Recurses through every nested control. It is called after ThemeControl, so these colors
        /// override the theme inside backup dialogs.
        /// </summary>
        void StyleCloudBackupDialog(Control root){
            root.BackColor=Color.Black;root.ForeColor=gold;
            if(root is TextBoxBase||root is ListBox)root.BackColor=Color.FromArgb(14,44,33);
            if(root is Button){root.BackColor=Color.FromArgb(38,53,70);((Button)root).UseVisualStyleBackColor=false;}
            foreach(Control child in root.Controls)StyleCloudBackupDialog(child);
        }
        /// <summary>
        /// A maximum width of 680 with height 0 makes the auto-sized label wrap instead of growing
        /// wider.
        /// </summary>
        Label BackupLabel(string text){return new Label{Text=text,AutoSize=true,MaximumSize=new Size(680,0),Margin=new Padding(4,6,4,8)};}
        /// <summary>
        /// Returns true only when the user ticks the box and presses Continue. Cancel or the
        /// window's close box give false.
        /// </summary>
        bool BackupConfirm(string title,string text){
            FlowLayoutPanel content;
            using(var f=BackupDialog(title,out content)){
                content.Controls.Add(BackupLabel(text));
                var yes=new CheckBox{Text="Yes, proceed",AutoSize=true,Checked=false,Margin=new Padding(4,12,4,12)};
                content.Controls.Add(yes);
                // Continue stays disabled until the box is ticked, and its handler checks the box
                // again before accepting.
                var go=Button("Continue",delegate{if(yes.Checked){f.DialogResult=DialogResult.OK;f.Close();}});go.Enabled=false;
                yes.CheckedChanged+=delegate{go.Enabled=yes.Checked;};
                content.Controls.Add(go);
                content.Controls.Add(Button("Cancel",delegate{f.Close();}));
                ThemeControl(f);StyleCloudBackupDialog(f);
                return f.ShowDialog(Form.ActiveForm ?? this)==DialogResult.OK;
            }
        }
        /// <summary>
        /// In create mode the dialog receives a fresh code from CloudBackupCrypto.NewCode; in
        /// existing mode it receives null and the user enters the code. Returns null when the
        /// dialog is not accepted.
        /// </summary>
        string BackupCode(bool generate,Func<string,Task> validate=null){
            using(var dialog=new CloudRecoveryDialog(generate?RecoveryDialogMode.CreateSave:RecoveryDialogMode.ExistingEnter,generate?CloudBackupCrypto.NewCode():null,Math.Max(16,Font.Size),validate))
                return dialog.ShowDialog(Form.ActiveForm ?? this)==DialogResult.OK?dialog.AcceptedCode:null;
        }
        void ShowSavedRecoveryCode(){
            // Throws instead of returning silently so the caller's catch can show the reason in
            // its label.
            if(cloudBackupRunning)throw new InvalidOperationException("Wait for the current backup operation to finish.");
            using(var c=new CloudBackupClient(store))
            using(var dialog=new CloudRecoveryDialog(RecoveryDialogMode.ShowSaved,c.SavedRecoveryCode(),Math.Max(16,Font.Size),null))
                dialog.ShowDialog(Form.ActiveForm ?? this);
        }
        void ShowCloudBackup(){
            // Only one manager window exists at a time; a second request restores and focuses the
            // open one.
            if(cloudBackupManagerWindow!=null&&!cloudBackupManagerWindow.IsDisposed){
                if(cloudBackupManagerWindow.WindowState==FormWindowState.Minimized)
                    cloudBackupManagerWindow.WindowState=FormWindowState.Normal;
                cloudBackupManagerWindow.Activate();
                return;
            }
            using(var initialAccount=new CloudBackupClient(store)){}
            // The form is shown modelessly, so it is not in a using block. The catch disposes it
            // if building fails, so a half-built form is never left behind.
            FlowLayoutPanel c;var f=BackupDialog("Cloud Backup",out c);
            try{
            c.Controls.Add(BackupLabel("Optional $6/year service. One daily upload while open and online; newest 30 copies automatically retained. Uploads stop at expiration. Restore remains available for 30 days, then backups are scheduled for deletion. Local data stays on your device."));
            var message=BackupLabel("Choose Sign in or Check status. No data is uploaded by signing in.");c.Controls.Add(message);
            var savedAccount=BackupLabel("");c.Controls.Add(savedAccount);
            // Creates a new client on each call so the label reflects the account currently saved
            // in the store.
            Action refreshAccount=delegate{
                using(var account=new CloudBackupClient(store)){
                    var address=account.SavedAccountEmail;
                    savedAccount.Text=String.IsNullOrWhiteSpace(address)
                        ?"No backup account is signed in on this device."
                        :"Saved backup account: "+address+". Purchases remain linked to the account that initiated checkout.";
                }
            };
            refreshAccount();
            var email=new TextBox{Width=680,Tag="SettingsInput"};var password=new TextBox{Width=680,UseSystemPasswordChar=true,Tag="SettingsInput"};
            c.Controls.Add(BackupLabel("Backup account email"));c.Controls.Add(email);c.Controls.Add(BackupLabel("Password"));c.Controls.Add(password);
            var register=new CheckBox{Text="Yes, create a new backup account",Checked=false,AutoSize=true};c.Controls.Add(register);
            c.Controls.Add(Button("Sign in",async delegate{
                // Field values are read on the UI thread before the worker runs. The password box
                // is cleared at once, whatever the outcome.
                string address=email.Text,pass=password.Text;bool create=register.Checked;password.Clear();
                using(var client=new CloudBackupClient(store))if(await EncryptedAction(delegate{client.SignIn(address,pass,create);},message)){
                    message.Text="Signed in. No health data has been uploaded.";register.Checked=false;refreshAccount();UpdateEncryptedBackupStatus();
                }
            }));
            c.Controls.Add(Button("Reset account password",async delegate{
                string address=email.Text;
                using(var client=new CloudBackupClient(store))if(await EncryptedAction(delegate{client.ResetPassword(address);},message))
                    message.Text="If the account can receive reset email, check its inbox. Resetting a password does not replace your recovery code.";
            }));
            c.Controls.Add(BackupLabel("Purchase term: one full year costs $6. Or match your active Windows license expiration at a daily prorated price. Existing paid backup time is credited. No automatic renewal. The exact price and dates appear before checkout."));
            var alignedTerm=new CheckBox{Text="Prorate to my Windows license expiration",Checked=false,AutoSize=true};
            c.Controls.Add(alignedTerm);
            c.Controls.Add(Button("Review Cloud Backup price",async delegate{
              bool aligned=alignedTerm.Checked;
              using(var client=new CloudBackupClient(store)){
                Dictionary<string,object> quote=null;
                // The quote is assigned on the worker thread and read only after a successful
                // await.
                if(!await EncryptedAction(delegate{quote=client.BackupQuote(aligned);},message))return;
                DateTime start,end;decimal cents;
                // If the start, end or price cannot be parsed, checkout is not opened. A
                // priceCents of 600 shows as $6.00.
                if(!DateTime.TryParse(Store.Text(quote,"startAt"),null,DateTimeStyles.RoundtripKind,out start)||!DateTime.TryParse(Store.Text(quote,"endAt"),null,DateTimeStyles.RoundtripKind,out end)||!decimal.TryParse(Store.Text(quote,"priceCents"),out cents)){message.Text="Invalid price quote. Checkout was not opened.";return;}
                string amount="$"+(cents/100m).ToString("0.00");
                // The coverage times are converted to UTC, matching the "UTC" text in the summary.
                string review=(aligned?"Prorated Cloud Backup":"One year of Cloud Backup")+"\nPrice: "+amount+" USD, plus applicable tax.\nCoverage: "+start.ToUniversalTime().ToString("yyyy-MM-dd HH:mm")+" UTC through "+end.ToUniversalTime().ToString("yyyy-MM-dd HH:mm")+" UTC.\nNo automatic renewal. Full refund for any reason within 30 calendar days of payment.\nOpening checkout does not upload health records or charge you.";
                if(!BackupConfirm("Review Cloud Backup purchase",review))return;
                string url=null;
                // A checkout URL is requested, with the quote token, only after the user confirms
                // the summary. It opens in the default handler through shell execute.
                if(await EncryptedAction(delegate{url=client.CheckoutUrl(Store.Text(quote,"quoteToken"));},message)){
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true});
                    message.Text="Checkout opened. Return here and select Check status after payment is confirmed. Do not purchase again if status is delayed.";
                }
              }
            }));
            c.Controls.Add(Button("Check status",async delegate{
                using(var client=new CloudBackupClient(store)){
                Dictionary<string,object> result=null;
                if(await EncryptedAction(delegate{result=client.Status();},message)){
                    // Missing or unparsable dates show as "not purchased"; valid dates are shown
                    // in local time.
                    Func<string,string> format=delegate(string key){
                        DateTime value;if(!DateTime.TryParse(Store.Text(result,key),null,DateTimeStyles.RoundtripKind,out value))return "not purchased";
                        return value.ToLocalTime().ToString("yyyy-MM-dd h:mm tt");
                    };
                    message.Text="Uploads enabled: "+Store.Text(result,"canUpload")+"\nPaid through: "+format("paidThrough")+"\nScheduled deletion: "+format("deleteAfter")+"\nCloud copies: "+Store.Text(result,"count");
                }
                }
            }));
            // ShowSavedRecoveryCode throws when a cloud operation is running, and the message
            // appears here instead of in a dialog.
            c.Controls.Add(Button("Show / Copy Recovery Code",delegate{try{ShowSavedRecoveryCode();}catch(Exception exception){message.Text=exception.Message;}}));
            c.Controls.Add(Button("Enable with a new recovery code",delegate{EnableEncryptedBackup(true,message);}));
            c.Controls.Add(Button("Enable with my existing code",delegate{EnableEncryptedBackup(false,message);}));
            // The status line is refreshed only after an upload succeeds.
            c.Controls.Add(Button("Back Up Now",async delegate{using(var client=new CloudBackupClient(store))if(await EncryptedAction(delegate{client.Upload();},message)){UpdateEncryptedBackupStatus();message.Text="Encrypted backup uploaded successfully.";}}));
            // The status line is refreshed whether or not pausing succeeded.
            c.Controls.Add(Button("Pause cloud uploads",async delegate{using(var client=new CloudBackupClient(store)){await EncryptedAction(delegate{client.Pause();},message);UpdateEncryptedBackupStatus();}}));
            // This label is added after its button so the warning sits below Browse and Restore.
            var restoreStatus=BackupLabel("Browse and Restore immediately replaces local records with the newest cloud backup. No confirmation or separate safety backup is created.");
            c.Controls.Add(Button("Browse and Restore",delegate{RestoreNewestEncryptedBackup(restoreStatus);}));
            c.Controls.Add(restoreStatus);
            // Nothing is sent unless the user ticks and confirms. The status line is refreshed
            // even when deletion fails.
            c.Controls.Add(Button("Delete All Cloud Backups",async delegate{if(!BackupConfirm("Delete All Cloud Backups","Delete every cloud-backup copy for this account and disable uploads? Other devices will be blocked from uploading until you explicitly enable backup again. Your local records and local backups remain unchanged."))return;using(var client=new CloudBackupClient(store)){if(await EncryptedAction(delegate{client.DeleteAll();},message))message.Text="Cloud backups deleted. Cloud uploads are disabled.";UpdateEncryptedBackupStatus();}}));
            // Sign-out does not go through EncryptedAction, so it checks the busy flag itself and
            // throws, inside the delegate given to Run, when an operation is running.
            c.Controls.Add(Button("Sign out of backup account",delegate{Run(delegate{ if(cloudBackupRunning)throw new InvalidOperationException("Wait for cloud backup to finish.");
                using(var client=new CloudBackupClient(store))client.SignOut();
                message.Text="Signed out on this device. Local records are unchanged.";refreshAccount();UpdateEncryptedBackupStatus();});}));
            c.Controls.Add(Button("Close",delegate{f.Close();}));
            ThemeControl(f);StyleCloudBackupDialog(f);
            // The field lets a later call reuse this window. The FormClosed handler clears it only
            // if the field still points to this form.
            cloudBackupManagerWindow=f;
            f.FormClosed+=delegate{if(object.ReferenceEquals(cloudBackupManagerWindow,f))cloudBackupManagerWindow=null;};
            f.Show(this);
            }catch{
                f.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Returns silently when a cloud operation is running. The code dialog runs modally on the
        /// UI thread before any work moves to the worker.
        /// </summary>
        async void EnableEncryptedBackup(bool generate,Label message){
            if(cloudBackupRunning)return;
            string code=BackupCode(generate);if(code==null)return;
            using(var client=new CloudBackupClient(store))
                if(await EncryptedAction(delegate{client.Enable(code);},message)){UpdateEncryptedBackupStatus();message.Text="Cloud backup enabled. Choose Back Up Now, or leave the app open for the automatic check.";}
        }
        /// <summary>
        /// Uses the same busy gate as EncryptedAction but reports only in the label, with no
        /// dialog. The restore itself is not confirmed here.
        /// </summary>
        async void RestoreNewestEncryptedBackup(Label message){
            if(cloudBackupRunning||cloudSyncRunning||automaticBackupRunning||environmentalBackfillRunning||environmentalRunning){
                message.Text="Wait for the current save or backup to finish before restoring.";
                return;
            }
            // Holding the flag blocks other cloud actions, and closing backup dialogs, until the
            // restore and all view rebuilds finish.
            cloudBackupRunning=true;
            message.Text="Restoring the newest encrypted cloud backup...";
            try{
                var snapshot=await Task.Run<BackupSnapshot>(delegate{
                    using(var client=new CloudBackupClient(store)){
                        // An empty or null list stops the restore with a message, and the first
                        // entry of the list is the one downloaded.
                        var backups=client.List();
                        if(backups==null||backups.Length==0)throw new InvalidOperationException("No cloud backup is available to restore.");
                        var id=Store.Text(backups[0],"id");
                        var code=client.SavedRecoveryCode();
                        byte[] encoded=null;
                        try{
                            // The saved recovery code is passed along with the backup id to
                            // download it.
                            encoded=client.Download(id,code);
                            using(var stream=new MemoryStream(encoded,false))return CompleteBackup.Read(stream);
                        }finally{if(encoded!=null)Array.Clear(encoded,0,encoded.Length);}
                    }
                });
                // The form may have closed while the worker ran; writing to the store is skipped
                // in that case.
                if(IsDisposed||Disposing)throw new InvalidOperationException("The application closed before restoration could finish.");
                // The store is written on the UI thread, and settings are read again before
                // rebuilding because the later steps read the settings field.
                CompleteBackup.Restore(store,snapshot);
                settings=store.Read("settings.json",new Dictionary<string,object>()) as Dictionary<string,object>;
                ReloadData();
                while(settingsTab.Controls.Count>0)settingsTab.Controls[0].Dispose();
                // The old settings controls are disposed first. Disposing a control removes it
                // from its parent, which is why the loop above ends.
                BuildSettings();
                ClearVitals();
                RebuildSingleTypeList();
                BuildSingleFields();
                ApplyTheme();
                RefreshAll();
                UpdateCloudStatus();
                UpdateEncryptedBackupStatus();
                if(message!=null&&!message.IsDisposed)message.Text="Latest cloud backup restored. Local records were replaced; automatic synchronization is off.";
            }catch(Exception exception){
                if(!IsDisposed&&!Disposing&&message!=null&&!message.IsDisposed)message.Text="Cloud restore failed: "+exception.Message;
            }finally{cloudBackupRunning=false;}
        }
        /// <summary>
        /// Reads contacts from the current settings on every call, so callers see changes made by
        /// CommitContacts.
        /// </summary>
        List<ContactCard> Contacts(){return ContactBook.Read(settings);}
        /// <summary>
        /// Returns an empty string when no clinician matches the id.
        /// </summary>
        string ClinicianName(string id){var contact=ContactBook.Clinician(Contacts(),id,"");return contact==null?"":contact.DisplayName;}
        ComboBox ClinicianPicker(string selected){var picker=new ComboBox{Width=520,DropDownStyle=ComboBoxStyle.DropDownList};
            // The first item, "Not specified", has an empty key. Clinicians follow it, sorted by
            // label ignoring case.
            picker.Items.Add(new Choice("","Not specified"));foreach(var card in Contacts().Where(c=>c.Role=="Clinician").OrderBy(c=>c.Label,StringComparer.OrdinalIgnoreCase))picker.Items.Add(new Choice(card.Id,card.Label));
            // Falls back to index 0 when no key matches. If several items share the key, the last
            // one is selected.
            picker.SelectedIndex=0;for(int i=0;i<picker.Items.Count;i++)if(((Choice)picker.Items[i]).Key==selected)picker.SelectedIndex=i;return picker;}
        /// <summary>
        /// Validation runs before anything is written, so invalid cards throw and leave settings
        /// unchanged.
        /// </summary>
        void CommitContacts(List<ContactCard> cards){
            ContactBook.Validate(cards);
            // A copy is written so the settings field keeps the old dictionary if the store write
            // throws.
            var replacement=new Dictionary<string,object>((Dictionary<string,object>)settings);
            replacement["contacts"]=cards.Select(c=>c.Data).ToArray();
            store.Write("settings.json",replacement);settings=replacement;
            RefreshPrescriberCells();RefreshContactsTab();
        }
        /// <summary>
        /// Limits the dialog to the working area minus a 40-pixel margin. On a 1024x600 area the
        /// minimum becomes 560x380, and the size only ever shrinks.
        /// </summary>
        void FitContactDialog(Form dialog){var area=Screen.FromControl(this).WorkingArea;dialog.MinimumSize=new Size(Math.Min(560,area.Width-40),Math.Min(380,area.Height-40));
            dialog.Size=new Size(Math.Min(dialog.Width,area.Width-40),Math.Min(dialog.Height,area.Height-40));}
        /// <summary>
        /// The callback is null until the contacts tab has registered it, and calls are skipped
        /// until then.
        /// </summary>
        void RefreshContactsTab(){if(refreshContactsTab!=null)refreshContactsTab();}
    }
}
