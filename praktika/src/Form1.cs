/*
 * A single window that switches between a login panel and a main panel whose grid edits tables of
 * one PostgreSQL schema. A login passes either by matching the fixed admin pair in code or by a
 * matching row in users. The tables dictionary decides which names the drop-down offers, which key
 * columns find rows, which keys the database generates and which tables are read-only. Picking a
 * name loads a fresh DataTable into currentTable. Add, Delete and cell edits only change row
 * states there, until Save replays them as delete, insert and update statements in one transaction
 * and reloads. Add, Delete and Save do nothing until a table has been loaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Npgsql;

namespace praktika;

public partial class Form1 : Form
{
    /// <summary>
    /// Prefixed to every table in every statement, always through Q.
    /// </summary>
    private const string SchemaName = "app_user";
    /// <summary>
    /// This pair is checked in the form itself with no query, and it gives an admin session, in
    /// which AdminOnly tables are listed.
    /// </summary>
    private const string AdminLogin = "admin";
    private const string AdminPassword = "admin";
    // PRAKTIKA_CONNECTION points the program at another server, such as the local one that
    // db/start.sh starts.
    private static readonly string ConnectionString = Environment.GetEnvironmentVariable("PRAKTIKA_CONNECTION") ??
        "Host=db.example;Port=5432;Database=dbwork;Username=app_user;Password=<password>;Search Path=app_user";

    /// <summary>
    /// Constructor arguments are the key columns, and by default every key is also generated by the
    /// database. book_tags has a two-column key whose values the user types, users is hidden from
    /// non-admins, and v_book_catalog has no key and is read-only.
    /// </summary>
    internal readonly Dictionary<string, TableInfo> tables = new()
    {
        ["authors"] = new("id"),
        ["books"] = new("id"),
        ["tags"] = new("id"),
        ["book_tags"] = new("book_id", "tag_id") { AutoIncrementKeys = [] },
        ["comments"] = new("id"),
        ["users"] = new("id") { AdminOnly = true },
        ["v_book_catalog"] = new() { ReadOnly = true }
    };

    private readonly TextBox loginTextBox = new();
    private readonly TextBox passwordTextBox = new();
    private readonly Button loginButton = new();
    private readonly Label loginStatusLabel = new();
    private readonly Panel loginPanel = new();

    private readonly Panel mainPanel = new();
    private readonly ComboBox tableComboBox = new();
    private readonly DataGridView dataGridView = new();
    private readonly Button refreshButton = new();
    private readonly Button addButton = new();
    private readonly Button saveButton = new();
    private readonly Button deleteButton = new();
    private readonly Button logoutButton = new();
    private readonly Label currentUserLabel = new();

    /// <summary>
    /// Null before the first load and after logout, which makes Add, Delete and Save return at
    /// once.
    /// </summary>
    private DataTable? currentTable;
    private string currentLogin = "";
    private bool isAdmin;

    public Form1()
    {
        InitializeComponent();
        BuildUi();
        ShowLogin();
    }

    private void BuildUi()
    {
        Text = "PostgreSQL CRUD";
        Width = 1100;
        Height = 700;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 550);

        loginPanel.Dock = DockStyle.Fill;
        var loginLayout = new TableLayoutPanel
        {
            Width = 360,
            Height = 210,
            Anchor = AnchorStyles.None,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(20)
        };
        // With Anchor None, the layout keeps its place relative to the panel's centre as the panel
        // is resized.
        loginLayout.Location = new Point((loginPanel.Width - loginLayout.Width) / 2,
            (loginPanel.Height - loginLayout.Height) / 2);
        // The seven row heights match the seven controls added below, 24 px for text labels and 36
        // px for inputs and the button.
        loginLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        loginLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        loginLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        loginLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        loginLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        loginLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        loginLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        loginLayout.Controls.Add(new Label { Text = "Логин", Dock = DockStyle.Fill }, 0, 0);
        loginTextBox.Dock = DockStyle.Fill;
        loginLayout.Controls.Add(loginTextBox, 0, 1);
        loginLayout.Controls.Add(new Label { Text = "Пароль", Dock = DockStyle.Fill }, 0, 2);
        passwordTextBox.Dock = DockStyle.Fill;
        passwordTextBox.UseSystemPasswordChar = true;
        loginLayout.Controls.Add(passwordTextBox, 0, 3);
        loginButton.Text = "Войти";
        loginButton.Dock = DockStyle.Fill;
        loginButton.Click += LoginButton_Click;
        loginLayout.Controls.Add(loginButton, 0, 4);
        // This is a literal, so changing AdminLogin or AdminPassword does not change it.
        loginLayout.Controls.Add(new Label { Text = "Админ: admin / admin", Dock = DockStyle.Fill }, 0, 5);
        loginStatusLabel.ForeColor = Color.DarkRed;
        loginStatusLabel.Dock = DockStyle.Fill;
        loginLayout.Controls.Add(loginStatusLabel, 0, 6);
        loginPanel.Controls.Add(loginLayout);
        Controls.Add(loginPanel);

        mainPanel.Dock = DockStyle.Fill;
        // Stays hidden until OpenMain, and ShowLogin hides it again.
        mainPanel.Visible = false;
        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(10)
        };
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        currentUserLabel.AutoSize = true;
        currentUserLabel.Padding = new Padding(0, 8, 16, 0);
        toolbar.Controls.Add(currentUserLabel);
        tableComboBox.Width = 180;
        // Only listed names can be picked, and each change of selection reloads the grid.
        tableComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        tableComboBox.SelectedIndexChanged += TableComboBox_SelectedIndexChanged;
        toolbar.Controls.Add(tableComboBox);
        refreshButton.Text = "Обновить";
        refreshButton.Click += RefreshButton_Click;
        toolbar.Controls.Add(refreshButton);
        addButton.Text = "Добавить";
        addButton.Click += AddButton_Click;
        toolbar.Controls.Add(addButton);
        saveButton.Text = "Сохранить";
        saveButton.Click += SaveButton_Click;
        toolbar.Controls.Add(saveButton);
        deleteButton.Text = "Удалить";
        deleteButton.Click += DeleteButton_Click;
        toolbar.Controls.Add(deleteButton);
        logoutButton.Text = "Выйти";
        logoutButton.Click += LogoutButton_Click;
        toolbar.Controls.Add(logoutButton);

        dataGridView.Dock = DockStyle.Fill;
        // New rows come only from the Add button and removals only from the Delete button, so
        // every change goes through currentTable's row states.
        dataGridView.AllowUserToAddRows = false;
        dataGridView.AllowUserToDeleteRows = false;
        dataGridView.AutoGenerateColumns = true;
        dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dataGridView.MultiSelect = true;

        mainLayout.Controls.Add(toolbar, 0, 0);
        mainLayout.Controls.Add(dataGridView, 0, 1);
        mainPanel.Controls.Add(mainLayout);
        Controls.Add(mainPanel);

        // Enter logs in on the login panel, and OpenMain moves it to Save.
        AcceptButton = loginButton;
    }

    private void LoginButton_Click(object? sender, EventArgs e)
    {
        loginStatusLabel.Text = "";
        // The login is trimmed but the password is taken exactly as typed.
        var login = loginTextBox.Text.Trim();
        var password = passwordTextBox.Text;

        if (login == AdminLogin && password == AdminPassword)
        {
            isAdmin = true;
            currentLogin = login;
            OpenMain();
            return;
        }

        try
        {
            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            // crypt run with the stored hash as its salt gives back that same hash only for the
            // right password, so the count is above zero only on a match.
            using var command = new NpgsqlCommand(
                $"select count(*) from {Q(SchemaName)}.{Q("users")} " +
                $"where login = @login and password_hash = crypt(@password, password_hash)",
                connection);
            command.Parameters.AddWithValue("login", login);
            command.Parameters.AddWithValue("password", password);
            // Any count above zero passes, so duplicate logins also let the user in.
            var exists = Convert.ToInt32(command.ExecuteScalar()) > 0;
            if (!exists)
            {
                loginStatusLabel.Text = "Неверный логин или пароль";
                return;
            }

            isAdmin = false;
            currentLogin = login;
            OpenMain();
        }
        catch (Exception ex)
        {
            // Connection and query errors are shown on the login panel, and the user stays there.
            loginStatusLabel.Text = ex.Message;
        }
    }

    private void OpenMain()
    {
        loginPanel.Visible = false;
        mainPanel.Visible = true;
        currentUserLabel.Text = isAdmin ? "Админ: " + currentLogin : "Пользователь: " + currentLogin;
        AcceptButton = saveButton;
        tableComboBox.Items.Clear();
        // A non-admin gets six names and an admin gets seven.
        foreach (var table in tables.Where(x => isAdmin || !x.Value.AdminOnly).Select(x => x.Key))
        {
            tableComboBox.Items.Add(table);
        }

        if (tableComboBox.Items.Count > 0)
        {
            // Setting the index raises SelectedIndexChanged, which loads the first table.
            tableComboBox.SelectedIndex = 0;
        }
    }

    private void ShowLogin()
    {
        mainPanel.Visible = false;
        loginPanel.Visible = true;
        loginTextBox.Text = "";
        passwordTextBox.Text = "";
        loginStatusLabel.Text = "";
        // Unsaved edits are dropped, and with no currentTable the editing buttons become no-ops.
        dataGridView.DataSource = null;
        currentTable = null;
        AcceptButton = loginButton;
        loginTextBox.Focus();
    }

    private void TableComboBox_SelectedIndexChanged(object? sender, EventArgs e)
    {
        LoadCurrentTable();
    }

    private void RefreshButton_Click(object? sender, EventArgs e)
    {
        LoadCurrentTable();
    }

    private void AddButton_Click(object? sender, EventArgs e)
    {
        if (currentTable is null || SelectedTable().ReadOnly)
        {
            return;
        }

        // A new row's state is Added. Because PrepareTable allows nulls in every column, an empty
        // row is accepted here, and database constraints are checked only on Save.
        currentTable.Rows.Add(currentTable.NewRow());
    }

    private void DeleteButton_Click(object? sender, EventArgs e)
    {
        if (currentTable is null || SelectedTable().ReadOnly)
        {
            return;
        }

        foreach (DataGridViewRow row in dataGridView.SelectedRows)
        {
            if (row.DataBoundItem is DataRowView dataRowView)
            {
                // Delete marks a loaded row Deleted, which hides it in the grid until Save. A row
                // still in the Added state is removed from the table outright.
                dataRowView.Row.Delete();
            }
        }
    }

    private void SaveButton_Click(object? sender, EventArgs e)
    {
        if (currentTable is null)
        {
            return;
        }

        // Both calls push an unfinished cell edit into its DataRow, so that row shows up as
        // Modified or Added below.
        dataGridView.EndEdit();
        BindingContext?[currentTable]?.EndCurrentEdit();

        try
        {
            var tableName = SelectedTableName();
            var table = SelectedTable();
            if (table.ReadOnly)
            {
                throw new InvalidOperationException("Эту таблицу нельзя редактировать");
            }

            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();

            // Deletes run first, so a book_tags pair that is deleted and added again in the same
            // save does not clash on its key.
            foreach (var row in currentTable.Rows.Cast<DataRow>().Where(x => x.RowState == DataRowState.Deleted).ToList())
            {
                DeleteRow(connection, transaction, tableName, table, row);
            }

            foreach (var row in currentTable.Rows.Cast<DataRow>().Where(x => x.RowState == DataRowState.Added).ToList())
            {
                InsertRow(connection, transaction, tableName, table, row);
            }

            foreach (var row in currentTable.Rows.Cast<DataRow>().Where(x => x.RowState == DataRowState.Modified).ToList())
            {
                UpdateRow(connection, transaction, tableName, table, row);
            }

            // An exception before this point leaves the transaction uncommitted when it is
            // disposed, and the DataTable keeps its pending states, so the user can correct them
            // and save again.
            transaction.Commit();
            // Reloading replaces the table with server data, including newly generated ids.
            LoadCurrentTable();
            MessageBox.Show("Сохранено", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ошибка сохранения", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void LogoutButton_Click(object? sender, EventArgs e)
    {
        isAdmin = false;
        currentLogin = "";
        tableComboBox.Items.Clear();
        ShowLogin();
    }

    private void LoadCurrentTable()
    {
        // Returns when nothing is selected, such as when the list is empty.
        if (tableComboBox.SelectedItem is not string tableName)
        {
            return;
        }

        try
        {
            var table = tables[tableName];
            // Rows are ordered by their key columns, and a table with no key, like the view, gets
            // no order by. For books this gives select * from "app_user"."books" order by "id".
            var orderBy = table.PrimaryKeys.Count > 0
                ? " order by " + string.Join(", ", table.PrimaryKeys.Select(Q))
                : "";
            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            using var command = new NpgsqlCommand($"select * from {Q(SchemaName)}.{Q(tableName)}{orderBy}", connection);
            using var reader = command.ExecuteReader();
            // A new DataTable on each load discards any unsaved edits to the previous one.
            currentTable = new DataTable(tableName);
            currentTable.Load(reader);
            PrepareTable(tableName, currentTable);
            dataGridView.DataSource = currentTable;
            dataGridView.ReadOnly = table.ReadOnly;
            addButton.Enabled = !table.ReadOnly;
            saveButton.Enabled = !table.ReadOnly;
            deleteButton.Enabled = !table.ReadOnly;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ошибка загрузки", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Column settings that came from the reader, such as read-only or not-null, are cleared so
    /// cells can be edited and left blank. Then only generated keys are made read-only, so ids
    /// cannot be typed while the book_tags keys stay editable. Keys missing from the result are
    /// skipped.
    /// </summary>
    internal void PrepareTable(string tableName, DataTable dataTable)
    {
        var table = tables[tableName];
        foreach (DataColumn column in dataTable.Columns)
        {
            column.ReadOnly = false;
            column.AllowDBNull = true;
        }

        foreach (var key in table.PrimaryKeys)
        {
            if (dataTable.Columns.Contains(key))
            {
                dataTable.Columns[key]!.ReadOnly = table.AutoIncrementKeys.Contains(key);
            }
        }
    }

    private void InsertRow(NpgsqlConnection connection, NpgsqlTransaction transaction, string tableName, TableInfo table, DataRow row)
    {
        // Generated keys and null cells are left out so the database fills their defaults. With
        // two filled cells this gives an insert of those two columns with values (@p0, @p1).
        var columns = currentTable!.Columns
            .Cast<DataColumn>()
            .Select(x => x.ColumnName)
            .Where(x => !table.AutoIncrementKeys.Contains(x) && row[x] != DBNull.Value)
            .ToList();
        if (columns.Count == 0)
        {
            // Throwing here aborts the whole save, and earlier statements are rolled back with it.
            throw new InvalidOperationException("Нет данных для добавления");
        }

        var names = string.Join(", ", columns.Select(Q));
        var values = string.Join(", ", columns.Select((_, index) => $"@p{index}"));
        using var command = new NpgsqlCommand(
            $"insert into {Q(SchemaName)}.{Q(tableName)} ({names}) values ({values})",
            connection,
            transaction);
        AddParameters(command, columns, row, DataRowVersion.Current, 0);
        command.ExecuteNonQuery();
    }

    private void UpdateRow(NpgsqlConnection connection, NpgsqlTransaction transaction, string tableName, TableInfo table, DataRow row)
    {
        // Every column but the generated keys is written, changed or not, so an edited key of
        // book_tags is saved too. The row is found by its original key values.
        var columns = currentTable!.Columns
            .Cast<DataColumn>()
            .Select(x => x.ColumnName)
            .Where(x => !table.AutoIncrementKeys.Contains(x))
            .ToList();
        // A table whose columns are all generated keys has nothing to set.
        if (columns.Count == 0)
        {
            return;
        }

        // The set clause uses @p0 to @p(n-1), and the where clause continues from @pn. For
        // book_tags this gives set "book_id" = @p0, "tag_id" = @p1 where "book_id" = @p2 and
        // "tag_id" = @p3, with p2 and p3 holding the original values.
        var updates = string.Join(", ", columns.Select((column, index) => $"{Q(column)} = @p{index}"));
        var where = BuildWhere(table, row, DataRowVersion.Original, columns.Count);
        using var command = new NpgsqlCommand(
            $"update {Q(SchemaName)}.{Q(tableName)} set {updates} where {where}",
            connection,
            transaction);
        AddParameters(command, columns, row, DataRowVersion.Current, 0);
        AddParameters(command, table.PrimaryKeys, row, DataRowVersion.Original, columns.Count);
        command.ExecuteNonQuery();
    }

    private void DeleteRow(NpgsqlConnection connection, NpgsqlTransaction transaction, string tableName, TableInfo table, DataRow row)
    {
        // A deleted row still has its Original values but no Current ones, which would throw if
        // read, so the key is taken from Original.
        var where = BuildWhere(table, row, DataRowVersion.Original, 0);
        using var command = new NpgsqlCommand(
            $"delete from {Q(SchemaName)}.{Q(tableName)} where {where}",
            connection,
            transaction);
        AddParameters(command, table.PrimaryKeys, row, DataRowVersion.Original, 0);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The parameter names built here must match those from AddParameters when called with the same
    /// offset and the same PrimaryKeys order.
    /// </summary>
    private static string BuildWhere(TableInfo table, DataRow row, DataRowVersion version, int offset)
    {
        if (table.PrimaryKeys.Count == 0)
        {
            // This is only reached for a keyless table, and ReadOnly already stops the view
            // earlier.
            throw new InvalidOperationException("Для CRUD нужен первичный ключ");
        }

        return string.Join(" and ", table.PrimaryKeys.Select((key, index) => $"{Q(key)} = @p{offset + index}"));
    }

    private static void AddParameters(NpgsqlCommand command, List<string> columns, DataRow row, DataRowVersion version, int offset)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            // AddWithValue takes each parameter's type from its value, and DBNull is sent as SQL
            // null.
            command.Parameters.AddWithValue($"p{offset + i}", row[columns[i], version]);
        }
    }

    private string SelectedTableName()
    {
        // The exception is caught and shown by Save's error handler.
        return tableComboBox.SelectedItem as string ?? throw new InvalidOperationException("Таблица не выбрана");
    }

    private TableInfo SelectedTable()
    {
        return tables[SelectedTableName()];
    }

    internal static string Q(string identifier)
    {
        // The name is wrapped in double quotes and any quote inside is doubled, so a"b becomes
        // "a""b". Quoted names in PostgreSQL keep their exact case.
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// The constructor builds two separate lists, so AutoIncrementKeys starts equal to PrimaryKeys
    /// and can be replaced through its init setter without changing the key list.
    /// </summary>
    internal sealed class TableInfo
    {
        public TableInfo(params string[] primaryKeys)
        {
            PrimaryKeys = primaryKeys.ToList();
            AutoIncrementKeys = primaryKeys.ToList();
        }

        public List<string> PrimaryKeys { get; init; }
        public List<string> AutoIncrementKeys { get; init; }
        public bool AdminOnly { get; init; }
        public bool ReadOnly { get; init; }
    }
}
