/*
 * A Windows Forms control for the Монолит integration plugin, with two panels. The export panel
 * runs the plugin's process on a thread-pool thread; a full run first resets the plugin's
 * last-update time. The upload panel checks the department, date, time and template file on the UI
 * thread, saves them into fields, and queues a worker that reads those fields and calls the
 * plugin's stock upload. Plugin events and the upload worker run off the UI thread, so they
 * marshal every UI change through BeginInvoke. A test button sends a test email built from the
 * integration settings.
 */
using DevExpress.XtraEditors;
using Brarovo.Common;
using Brarovo.Framework.Common;
using Brarovo.UI.Common.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Brarovo.Integration.Monolit
{
    /// <summary>
    /// The host gives this control its plugin through the Plugin property after construction, and
    /// that assignment fills the editors.
    /// </summary>
    public class MonolitControl : DevExpress.XtraEditors.XtraUserControl, IPluginControl
    {
        /// <summary>
        /// Set only through Plugin; it holds null when the assigned object is not a MonolitPlugin.
        /// </summary>
        private MonolitPlugin plugin = null;

        /// <summary>
        /// buttonUpload_Click writes this and uploadDepartmentId on the UI thread before queueing
        /// the worker, and DoUploadDataToMonolit reads them on the pool thread.
        /// </summary>
        private DateTime uploadDate;
        private Guid? uploadDepartmentId;

        #region Designer code
        private LabelControl labelControl1;
        private SimpleButton buttonStrart;
        private LabelControl labelControl2;
        private SimpleButton buttonStrartFull;
        private MarqueeProgressBarControl progressBarImport;
        private LabelControl labelControl4;
        private GroupControl groupControlExport;
        private GroupControl groupControlImort;
        private ComboBoxEdit comboBoxDepartment;
        private LabelControl labelControl3;
        private DevExpress.XtraEditors.TimeEdit timeUpload;
        private DevExpress.XtraEditors.DateEdit dateUpload;
        private LabelControl labelControl5;
        private MarqueeProgressBarControl progressBarUpload;
        private LabelControl labelControl7;
        private SimpleButton buttonUpload;
        private ButtonEdit buttonEditTemplate;
        private LabelControl labelControl6;
        private IContainer components = null;
        /// <summary>
        /// Copied from the template editor at upload time rather than read by the worker, so the
        /// worker never touches the control itself.
        /// </summary>
        private string templateFile = string.Empty;
        private SimpleButton simpleButtonEmailTest;
        private DevExpress.XtraEditors.CheckEdit checkEditUnit;
        private DevExpress.XtraEditors.LabelControl labelControlEmailTest;

        /// <summary>
        /// Unsubscribing stops the plugin from calling the export handlers on a control that has
        /// been disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }

                if (plugin != null)
                {
                    plugin.ProcessStarted -= this.ExportingStarted;
                    plugin.ProcessStopped -= this.ExportingStopped;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the export group is docked to the top, the upload group fills the rest,
        /// and the button and editor handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            labelControl1 = new LabelControl();
            buttonStrart = new SimpleButton();
            labelControl2 = new LabelControl();
            buttonStrartFull = new SimpleButton();
            progressBarImport = new MarqueeProgressBarControl();
            labelControl4 = new LabelControl();
            groupControlExport = new GroupControl();
            simpleButtonEmailTest = new SimpleButton();
            groupControlImort = new GroupControl();
            buttonEditTemplate = new ButtonEdit();
            buttonUpload = new SimpleButton();
            progressBarUpload = new MarqueeProgressBarControl();
            timeUpload = new DevExpress.XtraEditors.TimeEdit();
            dateUpload = new DevExpress.XtraEditors.DateEdit();
            comboBoxDepartment = new ComboBoxEdit();
            labelControl7 = new LabelControl();
            labelControl6 = new LabelControl();
            labelControl5 = new LabelControl();
            labelControl3 = new LabelControl();
            checkEditUnit = new DevExpress.XtraEditors.CheckEdit();
            labelControlEmailTest = new DevExpress.XtraEditors.LabelControl();
            ((ISupportInitialize)progressBarImport.Properties).BeginInit();
            ((ISupportInitialize)groupControlExport).BeginInit();
            groupControlExport.SuspendLayout();
            ((ISupportInitialize)groupControlImort).BeginInit();
            groupControlImort.SuspendLayout();
            ((ISupportInitialize)buttonEditTemplate.Properties).BeginInit();
            ((ISupportInitialize)progressBarUpload.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.timeUpload.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateUpload.Properties.VistaTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateUpload.Properties)).BeginInit();
            ((ISupportInitialize)comboBoxDepartment.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.checkEditUnit.Properties)).BeginInit();
            SuspendLayout();
            // 
            // labelControl1
            // 
            labelControl1.Location = new System.Drawing.Point(14, 33);
            labelControl1.Name = "labelControl1";
            labelControl1.Size = new System.Drawing.Size(152, 13);
            labelControl1.TabIndex = 0;
            labelControl1.Text = "Экспорт изменённых данных:";
            // 
            // buttonStrart
            // 
            buttonStrart.Location = new System.Drawing.Point(172, 23);
            buttonStrart.Name = "buttonStrart";
            buttonStrart.Size = new System.Drawing.Size(75, 23);
            buttonStrart.TabIndex = 0;
            buttonStrart.Text = "Пуск";
            buttonStrart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // labelControl2
            // 
            labelControl2.Location = new System.Drawing.Point(14, 62);
            labelControl2.Name = "labelControl2";
            labelControl2.Size = new System.Drawing.Size(146, 13);
            labelControl2.TabIndex = 0;
            labelControl2.Text = "Полное обновление данных:";
            // 
            // buttonStrartFull
            // 
            buttonStrartFull.Location = new System.Drawing.Point(172, 52);
            buttonStrartFull.Name = "buttonStrartFull";
            buttonStrartFull.Size = new System.Drawing.Size(75, 23);
            buttonStrartFull.TabIndex = 1;
            buttonStrartFull.Text = "Пуск";
            buttonStrartFull.Click += new System.EventHandler(this.buttonStartFull_Click);
            // 
            // progressBarImport
            // 
            progressBarImport.EditValue = 0;
            progressBarImport.Location = new System.Drawing.Point(270, 52);
            progressBarImport.Name = "progressBarImport";
            progressBarImport.Size = new System.Drawing.Size(123, 18);
            progressBarImport.TabIndex = 2;
            progressBarImport.Visible = false;
            // 
            // labelControl4
            // 
            labelControl4.Location = new System.Drawing.Point(270, 33);
            labelControl4.Name = "labelControl4";
            labelControl4.Size = new System.Drawing.Size(123, 13);
            labelControl4.TabIndex = 1;
            labelControl4.Text = "Идёт экспорт данных...";
            labelControl4.Visible = false;
            // 
            // groupControlExport
            // 
            groupControlExport.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowOnly;
            groupControlExport.Controls.Add(this.checkEditUnit);
            groupControlExport.Controls.Add(simpleButtonEmailTest);
            groupControlExport.Controls.Add(this.labelControlEmailTest);
            groupControlExport.Controls.Add(buttonStrartFull);
            groupControlExport.Controls.Add(progressBarImport);
            groupControlExport.Controls.Add(labelControl1);
            groupControlExport.Controls.Add(labelControl2);
            groupControlExport.Controls.Add(buttonStrart);
            groupControlExport.Controls.Add(labelControl4);
            groupControlExport.Dock = DockStyle.Top;
            groupControlExport.Location = new System.Drawing.Point(0, 0);
            groupControlExport.Name = "groupControlExport";
            groupControlExport.Size = new System.Drawing.Size(405, 130);
            groupControlExport.TabIndex = 3;
            groupControlExport.Text = "Экспорт данных из Монолит";
            // 
            // simpleButtonEmailTest
            // 
            simpleButtonEmailTest.Location = new System.Drawing.Point(172, 80);
            simpleButtonEmailTest.Name = "simpleButtonEmailTest";
            simpleButtonEmailTest.Size = new System.Drawing.Size(75, 23);
            simpleButtonEmailTest.TabIndex = 4;
            simpleButtonEmailTest.Text = "Тест";
            simpleButtonEmailTest.Click += new System.EventHandler(this.simpleButtonEmailTest_Click);
            // 
            // groupControlImort
            // 
            groupControlImort.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowOnly;
            groupControlImort.Controls.Add(buttonEditTemplate);
            groupControlImort.Controls.Add(buttonUpload);
            groupControlImort.Controls.Add(progressBarUpload);
            groupControlImort.Controls.Add(this.timeUpload);
            groupControlImort.Controls.Add(this.dateUpload);
            groupControlImort.Controls.Add(comboBoxDepartment);
            groupControlImort.Controls.Add(labelControl7);
            groupControlImort.Controls.Add(labelControl6);
            groupControlImort.Controls.Add(labelControl5);
            groupControlImort.Controls.Add(labelControl3);
            groupControlImort.Dock = DockStyle.Fill;
            groupControlImort.Location = new System.Drawing.Point(0, 130);
            groupControlImort.Name = "groupControlImort";
            groupControlImort.Size = new System.Drawing.Size(405, 133);
            groupControlImort.TabIndex = 4;
            groupControlImort.Text = "Выгрузка остатков на складах в Монолит";
            // 
            // buttonEditTemplate
            // 
            buttonEditTemplate.Location = new System.Drawing.Point(141, 78);
            buttonEditTemplate.Name = "buttonEditTemplate";
            buttonEditTemplate.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            buttonEditTemplate.Size = new System.Drawing.Size(252, 20);
            buttonEditTemplate.TabIndex = 4;
            buttonEditTemplate.ButtonPressed += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.buttonEditTemplate_ButtonPressed);
            // 
            // buttonUpload
            // 
            buttonUpload.Location = new System.Drawing.Point(14, 105);
            buttonUpload.Name = "buttonUpload";
            buttonUpload.Size = new System.Drawing.Size(75, 23);
            buttonUpload.TabIndex = 0;
            buttonUpload.Text = "Выгрузить";
            buttonUpload.Click += new System.EventHandler(buttonUpload_Click);
            // 
            // progressBarUpload
            // 
            progressBarUpload.EditValue = 0;
            progressBarUpload.Location = new System.Drawing.Point(270, 104);
            progressBarUpload.Name = "progressBarUpload";
            progressBarUpload.Size = new System.Drawing.Size(123, 18);
            progressBarUpload.TabIndex = 2;
            progressBarUpload.Visible = false;
            // 
            // timeUpload
            // 
            this.timeUpload.EditValue = new System.DateTime(2008, 5, 6, 0, 0, 0, 0);
            this.timeUpload.Location = new System.Drawing.Point(293, 52);
            this.timeUpload.Name = "timeUpload";
            this.timeUpload.Properties.AppearanceReadOnly.BackColor = System.Drawing.SystemColors.Control;
            this.timeUpload.Properties.AppearanceReadOnly.BackColor2 = System.Drawing.Color.White;
            this.timeUpload.Properties.AppearanceReadOnly.ForeColor = System.Drawing.SystemColors.ControlText;
            this.timeUpload.Properties.AppearanceReadOnly.Options.UseBackColor = true;
            this.timeUpload.Properties.AppearanceReadOnly.Options.UseForeColor = true;
            this.timeUpload.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.timeUpload.Properties.EditValueChangedFiringMode = DevExpress.XtraEditors.Controls.EditValueChangedFiringMode.Default;
            this.timeUpload.Properties.Mask.EditMask = "HH:mm";
            this.timeUpload.Size = new System.Drawing.Size(100, 20);
            this.timeUpload.TabIndex = 3;
            // 
            // dateUpload
            // 
            this.dateUpload.EditValue = null;
            this.dateUpload.Location = new System.Drawing.Point(141, 52);
            this.dateUpload.Name = "dateUpload";
            this.dateUpload.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateUpload.Properties.VistaTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.dateUpload.Size = new System.Drawing.Size(146, 20);
            this.dateUpload.TabIndex = 2;
            // 
            // comboBoxDepartment
            // 
            comboBoxDepartment.Location = new System.Drawing.Point(141, 26);
            comboBoxDepartment.Name = "comboBoxDepartment";
            comboBoxDepartment.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            comboBoxDepartment.Size = new System.Drawing.Size(252, 20);
            comboBoxDepartment.TabIndex = 1;
            // 
            // labelControl7
            // 
            labelControl7.Location = new System.Drawing.Point(125, 109);
            labelControl7.Name = "labelControl7";
            labelControl7.Size = new System.Drawing.Size(139, 13);
            labelControl7.TabIndex = 0;
            labelControl7.Text = "Идёт выгрузка остатков...";
            labelControl7.Visible = false;
            // 
            // labelControl6
            // 
            labelControl6.Location = new System.Drawing.Point(14, 81);
            labelControl6.Name = "labelControl6";
            labelControl6.Size = new System.Drawing.Size(117, 13);
            labelControl6.TabIndex = 0;
            labelControl6.Text = "Шаблон для выгрузки:";
            // 
            // labelControl5
            // 
            labelControl5.Location = new System.Drawing.Point(14, 55);
            labelControl5.Name = "labelControl5";
            labelControl5.Size = new System.Drawing.Size(90, 13);
            labelControl5.TabIndex = 0;
            labelControl5.Text = "Остатки на дату:";
            // 
            // labelControl3
            // 
            labelControl3.Location = new System.Drawing.Point(14, 29);
            labelControl3.Name = "labelControl3";
            labelControl3.Size = new System.Drawing.Size(121, 13);
            labelControl3.TabIndex = 0;
            labelControl3.Text = "Торговое предприятие:";
            // 
            // checkEditUnit
            // 
            this.checkEditUnit.Location = new System.Drawing.Point(12, 106);
            this.checkEditUnit.Name = "checkEditUnit";
            this.checkEditUnit.Properties.Caption = "Проверять соответсвие фасовок при выгрузке накладных";
            this.checkEditUnit.Size = new System.Drawing.Size(331, 19);
            this.checkEditUnit.TabIndex = 5;
            this.checkEditUnit.CheckedChanged += new System.EventHandler(this.checkEditUnit_CheckedChanged);
            // 
            // labelControlEmailTest
            // 
            this.labelControlEmailTest.Location = new System.Drawing.Point(14, 90);
            this.labelControlEmailTest.Name = "labelControlEmailTest";
            this.labelControlEmailTest.Size = new System.Drawing.Size(130, 13);
            this.labelControlEmailTest.TabIndex = 3;
            this.labelControlEmailTest.Text = "Отправить уведомление:";
            // 
            // MonolitControl
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Controls.Add(groupControlImort);
            Controls.Add(groupControlExport);
            Name = "MonolitControl";
            Size = new System.Drawing.Size(405, 263);
            ((ISupportInitialize)progressBarImport.Properties).EndInit();
            ((ISupportInitialize)groupControlExport).EndInit();
            groupControlExport.ResumeLayout(false);
            groupControlExport.PerformLayout();
            ((ISupportInitialize)groupControlImort).EndInit();
            groupControlImort.ResumeLayout(false);
            groupControlImort.PerformLayout();
            ((ISupportInitialize)buttonEditTemplate.Properties).EndInit();
            ((ISupportInitialize)progressBarUpload.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.timeUpload.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateUpload.Properties.VistaTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateUpload.Properties)).EndInit();
            ((ISupportInitialize)comboBoxDepartment.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.checkEditUnit.Properties)).EndInit();
            ResumeLayout(false);
        }
        #endregion

        public MonolitControl()
        {
            InitializeComponent();

            // The upload uses only the date part of this editor and the hour and minute of
            // timeUpload.
            this.dateUpload.DateTime = DateTime.Now;
            this.timeUpload.Time = DateTime.Now;
        }

        public IPlugin Plugin
        {
            get
            {
                return this.plugin;
            }

            // Subscribes to the plugin's start and stop events, then loads the template path, the
            // department list and the unit-check flag from the plugin.
            set
            {
                this.plugin = value as MonolitPlugin;
                if (this.plugin != null)
                {
                    this.plugin.ProcessStarted += this.ExportingStarted;
                    this.plugin.ProcessStopped += this.ExportingStopped;
                }

                buttonEditTemplate.Text = plugin.TemplateFilePath;

                // buttonUpload_Click casts the selected item to NamedValue and its Value to Guid?,
                // so the department list must supply items of that shape.
                foreach (var department in plugin.GetDepartmentList())
                {
                    this.comboBoxDepartment.Properties.Items.Add(department);
                }

                // Assigning Checked can fire checkEditUnit_CheckedChanged, which writes the same
                // value back to the plugin.
                checkEditUnit.Checked = plugin.CheckUnit;

            }
        }

        #region Buttons actions

        private void buttonStart_Click(object sender, EventArgs e)
        {
            // Runs on a pool thread so the UI stays responsive. The busy state comes from the
            // plugin's ProcessStarted and ProcessStopped events, not from this handler.
            ThreadPool.QueueUserWorkItem(DoRunProcess);
        }

        private void buttonStartFull_Click(object sender, EventArgs e)
        {
            // Reset before queueing the run, so the run that follows starts from the reset update
            // time.
            this.plugin.ResetLastUpdateTime();

            ThreadPool.QueueUserWorkItem(DoRunProcess);
        }

        private void buttonUpload_Click(object sender, EventArgs e)
        {
            templateFile = this.buttonEditTemplate.Text;

            // Seconds are dropped. For example, day D in dateUpload and 14:37:52 in timeUpload
            // give day D at 14:37:00.
            uploadDate = new DateTime(this.dateUpload.DateTime.Year, this.dateUpload.DateTime.Month, this.dateUpload.DateTime.Day, this.timeUpload.Time.Hour, this.timeUpload.Time.Minute, 0);

            // With no selection the id becomes null, and the next check reports the missing
            // department.
            if (this.comboBoxDepartment.SelectedItem != null)
            {
                this.uploadDepartmentId = (Guid?)((NamedValue)this.comboBoxDepartment.SelectedItem).Value;
            }
            else
            {
                this.uploadDepartmentId = null;
            }

            if (!this.uploadDepartmentId.HasValue)
            {
                GuiUtil.ShowErrorMessage(this, "Не указано торговое предприятие!", "Выгрузка данных в Монолит");
                return;
            }

            // Trim is used only for the emptiness test; the untrimmed path is what File.Exists and
            // the plugin receive.
            if (string.IsNullOrEmpty(templateFile.Trim()))
            {
                GuiUtil.ShowErrorMessage(this, "Файл шаблона выгрузки не указан!", "Выгрузка данных в Монолит");
                return;
            }

            if (!File.Exists(templateFile))
            {
                GuiUtil.ShowErrorMessage(this, "Указанный файл шаблона выгрузки не найден!", "Выгрузка данных в Монолит");
                return;
            }

            // All checks finish before anything is queued, so the worker can use
            // uploadDepartmentId.Value without testing it.
            ThreadPool.QueueUserWorkItem(DoUploadDataToMonolit);
        }

        /// <summary>
        /// Runs on a pool thread. Every UI effect is posted through BeginInvoke: UploadStarted
        /// first, then an error or success message, and in each case UploadStopped from the finally
        /// block.
        /// </summary>
        private void DoUploadDataToMonolit(object state)
        {
            List<string> resultInfo = null;
            try
            {
                UploadStarted(this, null);

                try
                {
                    resultInfo = plugin.RunStoreDataUpload(this.uploadDepartmentId.Value, this.uploadDate, this.templateFile);
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                    this.BeginInvoke(
                        new ShowMessageDialogDelegate(ShowMessageDialog),
                        new object[] { "Ошибка связи с текущим плагином!", true }
                    );
                    return;
                }
            }
            catch (Exception exception)
            {
                this.BeginInvoke(
                    new ShowMessageDialogDelegate(ShowMessageDialog),
                    new object[] { "Ошибка экспорт данных из системы Монолит:\n" + exception.Message, true }
                );
                return;
            }
            finally
            {
                UploadStopped(this, null);
            }

            // When the plugin returns null, the message shows only this header line. Otherwise
            // each returned file name goes on its own line.
            string info = "Данные успешно выгружены в файл(ы):";
            if (resultInfo != null)
            {
                foreach (string fileName in resultInfo)
                    info += "\n" + fileName;
            }

            this.BeginInvoke(
                new ShowMessageDialogDelegate(ShowMessageDialog),
                new object[] { info, false }
            );
        }

        /// <summary>
        /// Reports errors only; showing and hiding the progress indicator is left to the plugin
        /// events.
        /// </summary>
        private void DoRunProcess(object state)
        {
            try
            {
                this.plugin.ForcedRunProcess();
            }
            catch (Exception exception)
            {
                this.BeginInvoke(
                    new ShowMessageDialogDelegate(ShowMessageDialog),
                    new object[] { "Ошибка экспорта данных из системы Монолит:\n" + exception.Message, true }
                );
            }
        }

        #endregion

        #region Progress state

        /// <summary>
        /// While an export runs, both start buttons and the email test are disabled. Refresh
        /// repaints the control at once.
        /// </summary>
        private void SetupMainProgressState(bool isExportInProgress)
        {
            this.labelControl4.Visible = isExportInProgress;
            this.progressBarImport.Visible = isExportInProgress;
            this.buttonStrart.Enabled = !isExportInProgress;
            this.buttonStrartFull.Enabled = !isExportInProgress;
            this.simpleButtonEmailTest.Enabled = !isExportInProgress;
            this.Refresh();
        }

        /// <summary>
        /// Passes a null owner because the dialog is shown from a posted callback rather than tied
        /// to a particular control.
        /// </summary>
        private void ShowMessageDialog(string message, bool isError)
        {
            if (isError)
                GuiUtil.ShowErrorMessage(null, message, "Выгрузка данных в Монолит");
            else
                GuiUtil.ShowMessageBox(null, message, "Выгрузка данных в Монолит", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }


        /// <summary>
        /// Called from the plugin on whatever thread it uses. BeginInvoke posts the state change to
        /// the UI thread, and the empty catch discards the exception BeginInvoke throws when the
        /// control has no window handle.
        /// </summary>
        public void ExportingStarted(object sender, EventArgs args)
        {
            try
            {
                this.BeginInvoke(
                    new SetupExportStateDelegate(SetupMainProgressState),
                    new object[] { true }
                );
            }
            catch
            { }
        }

        public void ExportingStopped(object sender, EventArgs args)
        {
            try
            {
                this.BeginInvoke(
                    new SetupExportStateDelegate(SetupMainProgressState),
                    new object[] { false }
                );
            }
            catch
            { }
        }

        /// <summary>
        /// Used with BeginInvoke, whose object[] arguments must match this signature: a single
        /// bool.
        /// </summary>
        private delegate void SetupExportStateDelegate(bool isExportInProgress);

        private delegate void ShowMessageDialogDelegate(string message, bool isError);

        #endregion

        #region Upload process

        /// <summary>
        /// The counterpart of SetupMainProgressState for the upload panel. Only the upload button
        /// is locked, and there is no explicit Refresh.
        /// </summary>
        private void SetupUploadProgressState(bool isExportInProgress)
        {
            this.labelControl7.Visible = isExportInProgress;
            this.progressBarUpload.Visible = isExportInProgress;
            this.buttonUpload.Enabled = !isExportInProgress;
        }

        /// <summary>
        /// Called directly by DoUploadDataToMonolit rather than through an event. Like
        /// ExportingStarted, it posts the change and swallows BeginInvoke failures.
        /// </summary>
        public void UploadStarted(object sender, EventArgs args)
        {
            try
            {
                this.BeginInvoke(
                    new SetupExportStateDelegate(SetupUploadProgressState),
                    new object[] { true }
                );
            }
            catch
            { }
        }

        public void UploadStopped(object sender, EventArgs args)
        {
            try
            {
                this.BeginInvoke(
                    new SetupExportStateDelegate(SetupUploadProgressState),
                    new object[] { false }
                );
            }
            catch
            { }
        }

        #endregion

        private void buttonEditTemplate_ButtonPressed(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {
            // Only the editor text changes; if the dialog is cancelled, the previous path stays.
            // The path is checked later, at upload time.
            using (OpenFileDialog fileDialog = new OpenFileDialog())
            {
                fileDialog.InitialDirectory = Directory.GetCurrentDirectory();
                fileDialog.Filter = "Excel files (*.xls)|*.xls";
                fileDialog.RestoreDirectory = true;
                fileDialog.Multiselect = false;
                if (fileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    buttonEditTemplate.Text = fileDialog.FileName;
                }
            }
        }

        /// <summary>
        /// Looks first for the settings object shown in a PropertyGrid on an open form named
        /// "PropertiesForm", so the test uses the values displayed there. It falls back to
        /// plugin.Settings.
        /// </summary>
        private void simpleButtonEmailTest_Click(object sender, EventArgs e)
        {
                MonolitIntegratinSettings settings = null;

                if (System.Windows.Forms.Application.OpenForms != null && Application.OpenForms.Count > 0)
                {
                    Form propertiesForm = Application.OpenForms["PropertiesForm"];
                    if (propertiesForm != null)
                    {
                        // If several grids match, the last one found decides.
                        foreach (Control control in propertiesForm.Controls.Find("PropertyGrid", true))
                        {
                            // A grid showing an object of a different type gives no settings
                            // here.
                            if (control is PropertyGrid)
                                settings = ((PropertyGrid)control).SelectedObject as MonolitIntegratinSettings;
                        }
                    }
                }

                if (settings == null)
                    settings = (MonolitIntegratinSettings)plugin.Settings;

                // Both recipient fields go into the list. IsCorrect decides whether a send is
                // attempted at all.
                MailSettings settingsMail = new MailSettings(settings.EmailFrom, new List<string>() { settings.EmailToFirst, settings.EmailToSecond }, settings.Host, settings.HostPort, settings.UseDefaultCredentials, settings.CredentialLogin, settings.CredentialPassword, settings.EnableSSL);
                if (settingsMail.IsCorrect())
                {
                    try
                    {
                        // Sent synchronously on the UI thread, so the control waits until the send
                        // finishes or fails.
                        MailUtil.SendMail("Тестовая отправка уведомления!", $"Тестовая отправка уведомления прошла успешно. Сервер \"{settingsMail.Host}\", порт - {settingsMail.Port}.", settingsMail);
                        GuiUtil.ShowInfoMessage(this, "Сообщение было отправлено, проверьте, что тестовое сообщение было доставлено.");
                    }
                    catch (Exception exception)
                    {
                        GuiUtil.ShowErrorMessage(this, $"{exception.Message} Проверьте настройки.", "Не удалось отправить сообщение.");
                    }
                }
                else
                {
                    GuiUtil.ShowErrorMessage(this, "Не все обязательные поля заданы. Проверьте настройки.", "Тестовая отправка уведомления!");
                }
            }

        private void checkEditUnit_CheckedChanged(object sender, EventArgs e)
        {
            // Passes the flag straight to the plugin; nothing else in this control keeps it.
            plugin.CheckUnit = checkEditUnit.Checked;
        }
    }
}
