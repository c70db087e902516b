/*
 * Rebuilds two forms in an Access database by automating a hidden Access instance over COM. First
 * it rebinds the monthly-balance subform to a view, lays out its existing text boxes and recreates
 * the opening-balance box. Then it replaces the query form with a copy of that subform, strips the
 * copied controls and adds a title, a search-mode option group, two account combos and a subform
 * linked to the chosen account. It then sets the query form as the startup form. Every COM object
 * it opens is released in finally blocks so Access can exit even on failure.
 */
using System.Runtime.InteropServices;

internal static partial class AccessDatabaseWriter
{
    private static void UpdateExistingAccessForms(string databasePath)
    {
        const int acForm = 2;
        const int acDesign = 1;
        const int acSaveYes = 1;
        const int acQuitSaveNone = 2;

        // A null ProgID lookup means no full Access install is registered, so it fails before any
        // COM object exists.
        Type accessType = Type.GetTypeFromProgID("Access.Application")
            ?? throw new InvalidOperationException("Microsoft Access completo no está instalado; no se puede actualizar el formulario de saldos.");
        // Declared outside the try so the outer finally can close and release Access and DoCmd
        // whichever step throws.
        object? access = null;
        object? doCmdObject = null;

        try
        {
            access = Activator.CreateInstance(accessType)
                ?? throw new InvalidOperationException("No se pudo iniciar Microsoft Access.");
            // Late binding through dynamic avoids any compile-time reference to the Access interop
            // library.
            dynamic app = access;
            app.Visible = false;
            app.UserControl = false;
            app.OpenCurrentDatabase(Path.GetFullPath(databasePath), false);

            doCmdObject = app.DoCmd;
            dynamic doCmd = doCmdObject;
            // The Forms collection only holds open forms, so the form must be opened in design
            // view before Forms.Item can return it.
            doCmd.OpenForm("sfrmSaldosMensuales", acDesign);

            object formObject = app.Forms.Item("sfrmSaldosMensuales");
            try
            {
                dynamic form = formObject;
                form.RecordSource = "vw_SaldosMensuales";

                SetControlLayout(form.Controls, "txtCuenta", 0, 1250);
                SetControlLayout(form.Controls, "txtMes", 1300, 1050);
                SetControlLayout(form.Controls, "txtDebe", 3700, 1150);
                SetControlLayout(form.Controls, "txtHaber", 4900, 1150);
                SetControlLayout(form.Controls, "txtSaldoMes", 6100, 1200);
                SetControlLayout(form.Controls, "txtAcumulado", 7350, 1400);
                // Deleting before CreateBoundText means each run starts with no control of that
                // name, so repeated runs rebuild the same single box.
                DeleteControlIfPresent(app, "sfrmSaldosMensuales", "txtSaldoInicial");
                CreateBoundText(app, "sfrmSaldosMensuales",
                    "txtSaldoInicial", "SaldoInicial", 2400, 1250, "#,##0.00");
                // Saved and closed before the copy below, so CopyObject duplicates the updated
                // layout and record source.
                doCmd.Save(acForm, "sfrmSaldosMensuales");
                doCmd.Close(acForm, "sfrmSaldosMensuales", acSaveYes);
            }
            finally
            {
                if (Marshal.IsComObject(formObject)) Marshal.FinalReleaseComObject(formObject);
            }

            // The target form does not exist on the first run, so a failed delete is ignored.
            try { doCmd.DeleteObject(acForm, "frmConsultaSaldosCuenta"); } catch { }
            // An empty destination database makes CopyObject copy within the open database, so the
            // query form starts as a copy of the subform.
            doCmd.CopyObject(string.Empty, "frmConsultaSaldosCuenta", acForm, "sfrmSaldosMensuales");
            doCmd.OpenForm("frmConsultaSaldosCuenta", acDesign);

            object consultaFormObject = app.Forms.Item("frmConsultaSaldosCuenta");
            try
            {
                dynamic consultaForm = consultaFormObject;
                // The copy carries over every subform text box, and these are removed so only the
                // controls added below remain.
                foreach (string controlName in new[] { "txtCuenta", "txtMes", "txtSaldoInicial",
                    "txtDebe", "txtHaber", "txtSaldoMes", "txtAcumulado" })
                    DeleteControlIfPresent(app, "frmConsultaSaldosCuenta", controlName);
                consultaForm.Caption = "Consulta de saldos mensuales por cuenta";
                // Clearing the record source leaves the form unbound, and the subform pulls its
                // own rows.
                consultaForm.RecordSource = string.Empty;
                consultaForm.DefaultView = 0;
                consultaForm.Width = 10500;
                consultaForm.AllowEdits = true;
                consultaForm.AllowAdditions = true;
                consultaForm.AllowDeletions = false;
                consultaForm.DataEntry = false;
                consultaForm.RecordSelectors = false;
                consultaForm.NavigationButtons = false;
                consultaForm.DividingLines = false;

                object detail = consultaForm.Section(0);
                ((dynamic)detail).Height = 7900;
                if (Marshal.IsComObject(detail)) Marshal.FinalReleaseComObject(detail);

                object titleControl = app.CreateControl("frmConsultaSaldosCuenta", 100, 0,
                    string.Empty, string.Empty, 450, 300, 8500, 480);
                dynamic title = titleControl;
                title.Name = "lblTitulo";
                title.Caption = "Consulta de saldos mensuales por cuenta";
                title.FontSize = 16;
                title.FontBold = true;
                ReleaseCom(titleControl);

                object groupControl = app.CreateControl("frmConsultaSaldosCuenta", 107, 0,
                    string.Empty, string.Empty, 450, 850, 8650, 560);
                dynamic group = groupControl;
                group.Name = "grpModoBusqueda";
                // The default of 1 matches optModoNombre's OptionValue, so a new form starts in
                // search-by-name mode.
                group.DefaultValue = 1;
                group.Enabled = true;
                group.Locked = false;
                group.TabStop = true;
                ReleaseCom(groupControl);

                CreateLabel(app, "frmConsultaSaldosCuenta",
                    "lblModoBusqueda", "Buscar mediante:", 600, 900, 1000, 300);

                // Passing grpModoBusqueda as the parent places the option inside the group, so
                // selecting it sets the group's value to its OptionValue.
                object nameOptionControl = app.CreateControl("frmConsultaSaldosCuenta", 105, 0,
                    "grpModoBusqueda", string.Empty, 1650, 950, 2450, 330);
                dynamic nameOption = nameOptionControl;
                nameOption.Name = "optModoNombre";
                nameOption.OptionValue = 1;
                nameOption.Enabled = true;
                nameOption.Locked = false;
                ReleaseCom(nameOptionControl);

                CreateLabel(app, "frmConsultaSaldosCuenta",
                    "lblModoNombre", "Cliente / nombre", 2000, 950, 1700, 300);

                object codeOptionControl = app.CreateControl("frmConsultaSaldosCuenta", 105, 0,
                    "grpModoBusqueda", string.Empty, 4250, 950, 2450, 330);
                dynamic codeOption = codeOptionControl;
                codeOption.Name = "optModoCuenta";
                codeOption.OptionValue = 2;
                codeOption.Enabled = true;
                codeOption.Locked = false;
                ReleaseCom(codeOptionControl);

                CreateLabel(app, "frmConsultaSaldosCuenta",
                    "lblModoCuenta", "Cuenta contable", 4600, 950, 1700, 300);

                CreateLabel(app, "frmConsultaSaldosCuenta",
                    "lblNombreCuenta", "Cliente / nombre:", 450, 1630, 1800, 300);

                object nameComboControl = app.CreateControl("frmConsultaSaldosCuenta", 111, 0,
                    string.Empty, string.Empty, 2250, 1540, 6850, 360);
                dynamic nameCombo = nameComboControl;
                nameCombo.Name = "cboNombreCuenta";
                nameCombo.RowSourceType = "Table/Query";
                // Rows are (Descripcion, Codigo, SaldoInicial) and BoundColumn 2 makes the stored
                // value Codigo. The 0 cm width hides the balance column, which is still readable
                // through Column(2).
                nameCombo.RowSource = "SELECT Descripcion,Codigo,SaldoInicial FROM Cuentas ORDER BY Descripcion,Codigo";
                nameCombo.BoundColumn = 2;
                nameCombo.ColumnCount = 3;
                nameCombo.ColumnWidths = "10 cm;3 cm;0 cm";
                nameCombo.LimitToList = true;
                nameCombo.AutoExpand = true;
                nameCombo.Enabled = true;
                nameCombo.Locked = false;
                nameCombo.TabStop = true;
                ReleaseCom(nameComboControl);

                CreateLabel(app, "frmConsultaSaldosCuenta",
                    "lblCodigoCuenta", "Cuenta contable:", 450, 2130, 1800, 300);

                object codeComboControl = app.CreateControl("frmConsultaSaldosCuenta", 111, 0,
                    string.Empty, string.Empty, 2250, 2040, 6850, 360);
                dynamic codeCombo = codeComboControl;
                codeCombo.Name = "cboCodigoCuenta";
                codeCombo.RowSourceType = "Table/Query";
                // This combo lists Codigo first and binds column 1, so both combos yield the
                // account code while sorting and autocompleting on different text.
                codeCombo.RowSource = "SELECT Codigo,Descripcion,SaldoInicial FROM Cuentas ORDER BY Codigo,Descripcion";
                codeCombo.BoundColumn = 1;
                codeCombo.ColumnCount = 3;
                codeCombo.ColumnWidths = "3 cm;10 cm;0 cm";
                codeCombo.LimitToList = true;
                codeCombo.AutoExpand = true;
                codeCombo.Enabled = true;
                codeCombo.Locked = false;
                codeCombo.TabStop = true;
                ReleaseCom(codeComboControl);

                object selectedAccountControl = app.CreateControl("frmConsultaSaldosCuenta", 109, 0,
                    string.Empty, string.Empty, 2250, 2450, 1800, 300);
                dynamic selectedAccount = selectedAccountControl;
                selectedAccount.Name = "txtCuentaSeleccionada";
                // The expression picks the code from whichever combo the mode selects. For
                // example, with the group at 2 it reads cboCodigoCuenta. The box stays hidden
                // because it exists only to feed the subform link.
                selectedAccount.ControlSource = "=IIf([grpModoBusqueda]=1,[cboNombreCuenta],[cboCodigoCuenta])";
                selectedAccount.Visible = false;
                selectedAccount.Locked = true;
                ReleaseCom(selectedAccountControl);

                CreateLabel(app, "frmConsultaSaldosCuenta",
                    "lblSaldoInicial", "Saldo inicial:", 450, 2500, 1800, 300);

                object openingBalanceControl = app.CreateControl("frmConsultaSaldosCuenta", 109, 0,
                    string.Empty, string.Empty, 2250, 2440, 1800, 330);
                dynamic openingBalance = openingBalanceControl;
                openingBalance.Name = "txtSaldoInicialSeleccionado";
                // Column() is zero-based, so index 2 is SaldoInicial in both combos even though
                // their first two columns are swapped.
                openingBalance.ControlSource = "=IIf([grpModoBusqueda]=1,[cboNombreCuenta].Column(2),[cboCodigoCuenta].Column(2))";
                openingBalance.Format = "#,##0.00";
                openingBalance.Locked = true;
                ReleaseCom(openingBalanceControl);

                CreateLabel(app, "frmConsultaSaldosCuenta",
                    "lblAyuda", "Seleccione el modo y escriba las primeras letras del cliente o del código de cuenta.",
                    2250, 2860, 6850, 300, 0x808080);

                object subformControl = app.CreateControl("frmConsultaSaldosCuenta", 112, 0,
                    string.Empty, string.Empty, 450, 3300, 9000, 4300);
                dynamic subform = subformControl;
                subform.Name = "subSaldosMensuales";
                subform.SourceObject = "Form.sfrmSaldosMensuales";
                // Linking this hidden box to the child's CodigoCuenta filters the embedded subform
                // to the chosen account whenever either combo changes.
                subform.LinkMasterFields = "txtCuentaSeleccionada";
                subform.LinkChildFields = "CodigoCuenta";
                ReleaseCom(subformControl);

                // The form is saved explicitly before closing, and the close also passes save-yes.
                doCmd.Save(acForm, "frmConsultaSaldosCuenta");
                doCmd.Close(acForm, "frmConsultaSaldosCuenta", acSaveYes);
            }
            finally
            {
                // Released in finally so a failure while building controls does not leave the form
                // object referenced.
                if (Marshal.IsComObject(consultaFormObject)) Marshal.FinalReleaseComObject(consultaFormObject);
            }

            // Called only after both forms are saved and closed.
            SetStartupForm(app, "frmConsultaSaldosCuenta");
            app.CloseCurrentDatabase();
            app.Quit(acQuitSaveNone);
        }
        catch (Exception ex)
        {
            // GetBaseException surfaces the innermost COM error text, and the full exception is
            // kept as the inner exception.
            throw new InvalidOperationException(
                "No se pudieron actualizar los formularios existentes de Access: " + ex.GetBaseException().Message,
                ex);
        }
        finally
        {
            // DoCmd is released before the application object that owns it.
            if (doCmdObject != null && Marshal.IsComObject(doCmdObject)) Marshal.FinalReleaseComObject(doCmdObject);
            if (access != null)
            {
                // On the success path Access has already quit, so these repeat calls are expected
                // to fail and are swallowed. On the error path they are what closes the hidden
                // instance.
                try { dynamic app = access; app.CloseCurrentDatabase(); } catch { }
                try { dynamic app = access; app.Quit(acQuitSaveNone); } catch { }
                if (Marshal.IsComObject(access)) Marshal.FinalReleaseComObject(access);
            }
            // Collecting and running finalizers releases the runtime wrappers left by dynamic
            // calls such as app.Forms, which were never released explicitly, so the Access process
            // can end.
            GC.Collect(); GC.WaitForPendingFinalizers();
        }
    }
}
