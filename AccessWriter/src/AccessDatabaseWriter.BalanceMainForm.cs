/*
 * Builds and saves an Access form for looking up monthly balances of one account, driving Access
 * through a late-bound automation object passed in as `access`. It creates the form, then places
 * on its detail section a title, a two-way search mode group, two combo boxes over the `Cuentas`
 * table, computed text boxes and a subform. The hidden computed account code links the subform to
 * whichever account was picked. Once saved and closed, the form is renamed, and every COM
 * reference taken along the way is released in the `finally` block.
 */
using System.Runtime.InteropServices;

internal static partial class AccessDatabaseWriter
{
    private static void CreateBalanceMainForm(dynamic access)
    {
        // Every COM reference starts as null so the `finally` block can tell which objects were
        // actually obtained if creation fails partway.
        dynamic form = null;       dynamic detail = null;
        dynamic lblTitulo = null;
        dynamic grpModoBusqueda = null;      dynamic optModoNombre = null;
        dynamic optModoCuenta = null;      dynamic lblNombreCuenta = null;
        dynamic cboNombreCuenta = null;      dynamic lblCodigoCuenta = null;
        dynamic cboCodigoCuenta = null;      dynamic txtCuentaSeleccionada = null;
        dynamic lblSaldoInicial = null;      dynamic txtSaldoInicialSeleccionado = null;
        dynamic lblAyuda = null;      dynamic subSaldosMensuales = null;
        dynamic doCmd = null;

        try
        {
            form = access.CreateForm();
            form.Caption = "Consulta de saldos mensuales por cuenta";
            // Width and the positions and sizes below are in twips. Every control's right edge
            // stays inside 10500; for example, the subform reaches 450 + 9000 = 9450.
            form.Width = 10500;            form.AllowEdits = true;
            form.AllowAdditions = true;            form.AllowDeletions = false;
            form.DataEntry = false;            form.RecordSelectors = false;
            form.NavigationButtons = false;            form.DividingLines = false;

            int detailSection = 0;
            detail = form.Section(detailSection);
            // 7900 leaves room for the lowest control, the subform, whose bottom edge is 3300 +
            // 4300 = 7600.
            detail.Height = 7900;

            // CreateControl takes the form name, a control type, the section, a parent control
            // name, a bound column name, then left, top, width and height.
            lblTitulo = access.CreateControl(form.Name, 100, detailSection, string.Empty, string.Empty, 450, 300, 8500, 480);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Caption = "Consulta de saldos mensuales por cuenta";
            lblTitulo.FontSize = 16;
            lblTitulo.FontBold = true;

            grpModoBusqueda = access.CreateControl(form.Name, 107, detailSection, string.Empty, string.Empty, 450, 850, 8650, 560);
            grpModoBusqueda.Name = "grpModoBusqueda";            grpModoBusqueda.Caption = "Buscar mediante";
            // The default of 1 matches optModoNombre's OptionValue, so a new form starts in
            // search-by-name mode. The group's value is what the IIf expressions below test.
            grpModoBusqueda.DefaultValue = 1;            grpModoBusqueda.Enabled = true;
            grpModoBusqueda.Locked = false;            grpModoBusqueda.TabStop = true;

            // Passing "grpModoBusqueda" as the parent places this button inside the option group,
            // so choosing it sets the group's value to its OptionValue.
            optModoNombre = access.CreateControl(form.Name, 105, detailSection, "grpModoBusqueda", string.Empty, 1650, 950, 2450, 330);
            optModoNombre.Name = "optModoNombre";            optModoNombre.OptionValue = 1;
            optModoNombre.Enabled = true;            optModoNombre.Locked = false;

            optModoCuenta = access.CreateControl(form.Name, 105, detailSection, "grpModoBusqueda", string.Empty, 4250, 950, 2450, 330);
            optModoCuenta.Name = "optModoCuenta";            optModoCuenta.OptionValue = 2;
            optModoCuenta.Enabled = true;            optModoCuenta.Locked = false;

            lblNombreCuenta = access.CreateControl(form.Name, 100, detailSection, string.Empty, string.Empty, 450, 1630, 1800, 300);
            lblNombreCuenta.Name = "lblNombreCuenta";            lblNombreCuenta.Caption = "Cliente / nombre:";

            cboNombreCuenta = access.CreateControl(form.Name, 111, detailSection, string.Empty, string.Empty, 2250, 1540, 6850, 360);
            cboNombreCuenta.Name = "cboNombreCuenta";
            cboNombreCuenta.RowSourceType = "Table/Query";
            cboNombreCuenta.RowSource = "SELECT Descripcion,Codigo,SaldoInicial FROM Cuentas ORDER BY Descripcion,Codigo";
            // BoundColumn 2 is Codigo, so although the list shows and sorts by description, the
            // combo's value is the account code. Both combos therefore yield the same kind of
            // value.
            cboNombreCuenta.BoundColumn = 2;            cboNombreCuenta.ColumnCount = 3;
            // The 0 cm third column keeps SaldoInicial hidden in the list but readable through
            // Column(2). LimitToList rejects text that matches no row of Cuentas.
            cboNombreCuenta.ColumnWidths = "10 cm;3 cm;0 cm";            cboNombreCuenta.LimitToList = true;
            cboNombreCuenta.AutoExpand = true;            cboNombreCuenta.Enabled = true;
            cboNombreCuenta.Locked = false;            cboNombreCuenta.TabStop = true;

            lblCodigoCuenta = access.CreateControl(form.Name, 100, detailSection, string.Empty, string.Empty, 450, 2130, 1800, 300);
            lblCodigoCuenta.Name = "lblCodigoCuenta";            lblCodigoCuenta.Caption = "Cuenta contable:";

            cboCodigoCuenta = access.CreateControl(form.Name, 111, detailSection, string.Empty, string.Empty, 2250, 2040, 6850, 360);
            cboCodigoCuenta.Name = "cboCodigoCuenta";
            cboCodigoCuenta.RowSourceType = "Table/Query";
            cboCodigoCuenta.RowSource = "SELECT Codigo,Descripcion,SaldoInicial FROM Cuentas ORDER BY Codigo,Descripcion";
            // Here the code is the first column, so BoundColumn 1 again makes the value Codigo.
            // SaldoInicial stays third, which lets the same Column(2) index serve both combos.
            cboCodigoCuenta.BoundColumn = 1;            cboCodigoCuenta.ColumnCount = 3;
            cboCodigoCuenta.ColumnWidths = "3 cm;10 cm;0 cm";            cboCodigoCuenta.LimitToList = true;
            cboCodigoCuenta.AutoExpand = true;            cboCodigoCuenta.Enabled = true;
            cboCodigoCuenta.Locked = false;            cboCodigoCuenta.TabStop = true;

            txtCuentaSeleccionada = access.CreateControl(form.Name, 109, detailSection, string.Empty, string.Empty, 2250, 2450, 1800, 300);
            txtCuentaSeleccionada.Name = "txtCuentaSeleccionada";
            // Picks the code from whichever combo matches the current mode. For example, with the
            // group at 2 it returns cboCodigoCuenta's value, and the name combo is ignored.
            txtCuentaSeleccionada.ControlSource = "=IIf([grpModoBusqueda]=1,[cboNombreCuenta],[cboCodigoCuenta])";
            // Kept hidden because it only feeds the subform link below. It occupies nearly the
            // same area as the visible saldo box without showing.
            txtCuentaSeleccionada.Visible = false;            txtCuentaSeleccionada.Locked = true;

            lblSaldoInicial = access.CreateControl(form.Name, 100, detailSection, string.Empty, string.Empty, 450, 2500, 1800, 300);
            lblSaldoInicial.Name = "lblSaldoInicial";            lblSaldoInicial.Caption = "Saldo inicial:";

            txtSaldoInicialSeleccionado = access.CreateControl(form.Name, 109, detailSection, string.Empty, string.Empty, 2250, 2440, 1800, 330);
            txtSaldoInicialSeleccionado.Name = "txtSaldoInicialSeleccionado";
            // Column() is zero-based, so Column(2) reads the hidden third column, SaldoInicial, of
            // the combo the mode points to.
            txtSaldoInicialSeleccionado.ControlSource = "=IIf([grpModoBusqueda]=1,[cboNombreCuenta].Column(2),[cboCodigoCuenta].Column(2))";
            txtSaldoInicialSeleccionado.Format = "#,##0.00";            txtSaldoInicialSeleccionado.Locked = true;

            lblAyuda = access.CreateControl(form.Name, 100, detailSection, string.Empty, string.Empty, 2250, 2860, 6850, 300);
            lblAyuda.Name = "lblAyuda";            lblAyuda.Caption = "Seleccione el modo y escriba las primeras letras del cliente o del código de cuenta.";
            // The subform is created right after the help label's color is set. It fills the area
            // below the search controls.
            lblAyuda.ForeColor = 8421504;            subSaldosMensuales = access.CreateControl(form.Name, 112, detailSection, string.Empty, string.Empty, 450, 3300, 9000, 4300);
            subSaldosMensuales.Name = "subSaldosMensuales";
            // This refers to a form named sfrmSaldosMensuales, which must exist in the same
            // database for the subform to show anything.
            subSaldosMensuales.SourceObject = "Form.sfrmSaldosMensuales";
            // Access filters the subform to rows whose CodigoCuenta equals the hidden computed
            // code. Changing the mode or either combo therefore changes which balances are listed.
            subSaldosMensuales.LinkMasterFields = "txtCuentaSeleccionada";            subSaldosMensuales.LinkChildFields = "CodigoCuenta";

            // The name is read into a string while the form object is still valid, since the calls
            // below refer to the form only by name.
            string formName = (string)form.Name;
            doCmd = access.DoCmd;
            // The form is saved and closed (acForm = 2, acSaveYes = 1 on close, which finds nothing
            // left to save) before renaming, because Access cannot rename an object that is open. The
            // name given at creation is captured first so the save and rename both refer to it.
            doCmd.Save(2, formName);            doCmd.Close(2, formName, 1);
            doCmd.Rename("frmConsultaSaldosCuenta", 2, formName);
        }
        finally
        {
            // Releases run in reverse order of acquisition. The null checks skip objects never
            // obtained when an earlier step threw. FinalReleaseComObject drops the runtime
            // wrapper's reference count to zero, so nothing is left holding Access objects.
            if (doCmd != null && Marshal.IsComObject(doCmd)) Marshal.FinalReleaseComObject(doCmd);
            if (subSaldosMensuales != null && Marshal.IsComObject(subSaldosMensuales)) Marshal.FinalReleaseComObject(subSaldosMensuales);
            if (lblAyuda != null && Marshal.IsComObject(lblAyuda)) Marshal.FinalReleaseComObject(lblAyuda);
            if (txtSaldoInicialSeleccionado != null && Marshal.IsComObject(txtSaldoInicialSeleccionado)) Marshal.FinalReleaseComObject(txtSaldoInicialSeleccionado);
            if (lblSaldoInicial != null && Marshal.IsComObject(lblSaldoInicial)) Marshal.FinalReleaseComObject(lblSaldoInicial);
            if (txtCuentaSeleccionada != null && Marshal.IsComObject(txtCuentaSeleccionada)) Marshal.FinalReleaseComObject(txtCuentaSeleccionada);
            if (cboCodigoCuenta != null && Marshal.IsComObject(cboCodigoCuenta)) Marshal.FinalReleaseComObject(cboCodigoCuenta);
            if (lblCodigoCuenta != null && Marshal.IsComObject(lblCodigoCuenta)) Marshal.FinalReleaseComObject(lblCodigoCuenta);
            if (cboNombreCuenta != null && Marshal.IsComObject(cboNombreCuenta)) Marshal.FinalReleaseComObject(cboNombreCuenta);
            if (lblNombreCuenta != null && Marshal.IsComObject(lblNombreCuenta)) Marshal.FinalReleaseComObject(lblNombreCuenta);
            if (optModoCuenta != null && Marshal.IsComObject(optModoCuenta)) Marshal.FinalReleaseComObject(optModoCuenta);
            if (optModoNombre != null && Marshal.IsComObject(optModoNombre)) Marshal.FinalReleaseComObject(optModoNombre);
            if (grpModoBusqueda != null && Marshal.IsComObject(grpModoBusqueda)) Marshal.FinalReleaseComObject(grpModoBusqueda);
            if (lblTitulo != null && Marshal.IsComObject(lblTitulo)) Marshal.FinalReleaseComObject(lblTitulo);
            if (detail != null && Marshal.IsComObject(detail)) Marshal.FinalReleaseComObject(detail);
            // The form object is released last, after all of its controls and its section.
            if (form != null && Marshal.IsComObject(form)) Marshal.FinalReleaseComObject(form);
        }
    }
}
