/*
 * Drives Form1 through its own controls and checks both what the screen shows and the PostgreSQL
 * rows behind it. A test seeds rows with Scalar, opens a logged-in window with LogIn, and finds
 * controls by type and caption through All and the small lookup helpers. Any click that opens a
 * message box is wrapped in Dismiss, whose timer closes the box and returns its text, so the call
 * does not block. Cell edits go through Type, which commits a value the way a keyboard edit does.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Npgsql;

namespace praktika.TestPr;

/// <summary>
/// Works Form1 as a user does, against the database that the README's test command starts. Each
/// test makes its own rows, so they do not depend on each other's order.
/// </summary>
[TestClass]
public class JobsTests
{
    /// <summary>
    /// The ! only silences the nullable warning; nothing here checks that the variable is set.
    /// </summary>
    private static readonly string ConnectionString = Environment.GetEnvironmentVariable("PRAKTIKA_CONNECTION")!;

    [TestMethod]
    public void Start_OpensLoginScreen()
    {
        var texts = new List<string>();
        // The timer starts before the entry point runs, so its first tick falls inside the
        // program's message loop; without it Application.Run would never return.
        using var timer = new Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // Runs inside Application.Run, so the program's own form is the open one.
            var form = Application.OpenForms.OfType<Form1>().Single();
            // Only visible controls are collected, so anything the login screen hides is absent
            // from texts.
            texts.AddRange(All(form).Where(x => x.Visible).Select(x => x.Text));
            timer.Stop();
            // Closing the main form ends Application.Run, which lets the Invoke call below return.
            form.Close();
        };
        timer.Start();

        typeof(Form1).Assembly.EntryPoint.Invoke(null, null);

        // IsSubsetOf ignores order and any extra captions, such as labels that also appear on the
        // screen.
        CollectionAssert.IsSubsetOf(new[] { "Логин", "Пароль", "Войти" }, texts);
        Assert.IsFalse(texts.Contains("Выйти"));
    }

    [TestMethod]
    public void AdminLogin_ListsAllTables()
    {
        using var form = LogIn("admin", "admin");

        Assert.IsTrue(Label(form, "Админ: admin").Visible);
        // AreEqual compares position by position, so the combo must list the tables in exactly
        // this order.
        CollectionAssert.AreEqual(
            new[] { "authors", "books", "tags", "book_tags", "comments", "users", "v_book_catalog" },
            Combo(form).Items.Cast<string>().ToArray());
    }

    [TestMethod]
    public void DatabaseLogin_ChecksPasswordAndHidesUsers()
    {
        using (var form = LogIn("reader", "reader"))
        {
            Assert.IsTrue(Label(form, "Пользователь: reader").Visible);
            CollectionAssert.DoesNotContain(Combo(form).Items, "users");
            // The admin list of seven without users leaves six.
            Assert.AreEqual(6, Combo(form).Items.Count);
        }

        // A second, fresh form shows the failed login; the grid staying hidden means no table was
        // loaded.
        using (var form = LogIn("reader", "wrong"))
        {
            Assert.IsTrue(Label(form, "Неверный логин или пароль").Visible);
            Assert.IsFalse(Grid(form).Visible);
        }
    }

    [TestMethod]
    public void Browse_OrdersByKeyAndRefreshDropsEdits()
    {
        var first = Scalar("insert into app_user.authors (name) values (@p0) returning id", "Первый");
        Scalar("insert into app_user.authors (name) values (@p0)", "Второй");
        // An update moves the first row behind the second on disk, so only "order by" puts it back.
        Scalar("update app_user.authors set name = name where id = @p0", first);
        using var form = LogIn("reader", "reader");
        var grid = Grid(form);

        // The cast to int requires the id column to arrive as a 32-bit integer.
        var ids = grid.Rows.Cast<DataGridViewRow>().Select(x => (int)x.Cells["id"].Value).ToList();
        CollectionAssert.AreEqual(ids.OrderBy(x => x).ToList(), ids);

        var row = RowIndex(grid, "id", first);
        Type(grid, row, "name", "Не сохранено");
        // The typed value is never saved, so the reload must bring back the stored name.
        Dismiss(() => Button(form, "Обновить").PerformClick());
        // The row is looked up again because the reload rebuilds the grid's rows.
        Assert.AreEqual("Первый", grid.Rows[RowIndex(grid, "id", first)].Cells["name"].Value);
    }

    [TestMethod]
    public void AddAndSave_InsertsFilledRowsAndRejectsBlankOne()
    {
        var name = "Автор " + Guid.NewGuid();
        using var form = LogIn("reader", "reader");
        var grid = Grid(form);

        // A filled row beside a blank one: the blank row fails the whole save.
        Button(form, "Добавить").PerformClick();
        Button(form, "Добавить").PerformClick();
        // With both new rows at the end, Count - 2 is the first of them; the last stays blank and
        // is deleted below.
        Type(grid, grid.Rows.Count - 2, "name", name);
        Assert.AreEqual("Нет данных для добавления", Dismiss(() => Button(form, "Сохранить").PerformClick()));
        // count(*) returns bigint, which arrives as long, hence 0L.
        Assert.AreEqual(0L, Scalar("select count(*) from app_user.authors where name = @p0", name));

        // Clearing the selection first makes the blank row the only one that Удалить removes.
        grid.ClearSelection();
        grid.Rows.Cast<DataGridViewRow>().Last().Selected = true;
        Button(form, "Удалить").PerformClick();
        Assert.AreEqual("Сохранено", Dismiss(() => Button(form, "Сохранить").PerformClick()));
        var id = Scalar("select id from app_user.authors where name = @p0", name);
        // After the save, the grid row carries the id that the database assigned.
        Assert.AreEqual(id, grid.Rows[RowIndex(grid, "name", name)].Cells["id"].Value);
    }

    [TestMethod]
    public void EditAndSave_WritesChangedCells()
    {
        var id = Scalar("insert into app_user.authors (name) values (@p0) returning id", "До правки");
        using var form = LogIn("reader", "reader");
        var grid = Grid(form);

        // The row is found by its id, so the seeded row is edited and not whichever row happens to
        // come first.
        Type(grid, RowIndex(grid, "id", id), "name", "После правки");
        Assert.AreEqual("Сохранено", Dismiss(() => Button(form, "Сохранить").PerformClick()));

        Assert.AreEqual("После правки", Scalar("select name from app_user.authors where id = @p0", id));

        // Both columns of book_tags are keys the user types, so an edited one is written as well.
        var book = Scalar("insert into app_user.books (title) values (@p0) returning id", "Книга");
        var before = Scalar("insert into app_user.tags (name) values (@p0) returning id", Guid.NewGuid().ToString());
        var after = Scalar("insert into app_user.tags (name) values (@p0) returning id", Guid.NewGuid().ToString());
        Scalar("insert into app_user.book_tags (book_id, tag_id) values (@p0, @p1)", book, before);
        Dismiss(() => Combo(form).SelectedItem = "book_tags");
        // The new key is typed as text, and the grid converts it to the column's type.
        Type(grid, RowIndex(grid, "tag_id", before), "tag_id", after.ToString());
        Assert.AreEqual("Сохранено", Dismiss(() => Button(form, "Сохранить").PerformClick()));

        // The book has a single book_tags row, so the scalar is its tag_id.
        Assert.AreEqual(after, Scalar("select tag_id from app_user.book_tags where book_id = @p0", book));
    }

    [TestMethod]
    public void DeleteAndSave_RemovesRowByCompositeKey()
    {
        var book = Scalar("insert into app_user.books (title) values (@p0) returning id", "Книга");
        var kept = Scalar("insert into app_user.tags (name) values (@p0) returning id", Guid.NewGuid().ToString());
        var removed = Scalar("insert into app_user.tags (name) values (@p0) returning id", Guid.NewGuid().ToString());
        // One statement inserts both rows, reusing @p0 for the shared book_id.
        Scalar("insert into app_user.book_tags (book_id, tag_id) values (@p0, @p1), (@p0, @p2)", book, kept, removed);
        using var form = LogIn("reader", "reader");
        Dismiss(() => Combo(form).SelectedItem = "book_tags");
        var grid = Grid(form);

        grid.ClearSelection();
        // The two rows differ only in tag_id, so the delete has to match on both key columns to
        // leave the kept row alone.
        grid.Rows[RowIndex(grid, "tag_id", removed)].Selected = true;
        Button(form, "Удалить").PerformClick();
        Assert.AreEqual("Сохранено", Dismiss(() => Button(form, "Сохранить").PerformClick()));

        // string_agg joins the remaining tag ids; with only the kept row left, it is that id as
        // text.
        var left = Scalar("select string_agg(tag_id::text, ',') from app_user.book_tags where book_id = @p0", book);
        Assert.AreEqual(kept.ToString(), left);
    }

    [TestMethod]
    public void View_LoadsReadOnly()
    {
        Scalar("insert into app_user.books (title) values (@p0)", "В каталоге");
        using var form = LogIn("reader", "reader");
        Dismiss(() => Combo(form).SelectedItem = "v_book_catalog");

        Assert.IsTrue(RowIndex(Grid(form), "title", "В каталоге") >= 0);
        Assert.IsTrue(Grid(form).ReadOnly);
        Assert.IsFalse(Button(form, "Добавить").Enabled || Button(form, "Сохранить").Enabled || Button(form, "Удалить").Enabled);
    }

    [TestMethod]
    public void Users_BrowsedByAdmin()
    {
        using var form = LogIn("admin", "admin");
        Dismiss(() => Combo(form).SelectedItem = "users");

        Assert.IsTrue(RowIndex(Grid(form), "login", "reader") >= 0);
        Assert.IsFalse(Grid(form).ReadOnly);
    }

    [TestMethod]
    public void Logout_ReturnsToEmptyLoginScreen()
    {
        using var form = LogIn("admin", "admin");

        Button(form, "Выйти").PerformClick();

        Assert.IsTrue(Button(form, "Войти").Visible);
        Assert.IsTrue(All(form).OfType<TextBox>().All(x => x.Text == ""));
        Assert.IsNull(Grid(form).DataSource);
        Assert.AreEqual(0, Combo(form).Items.Count);
    }

    private static Form1 LogIn(string login, string password)
    {
        // Each call builds a new window, and the caller disposes it through using.
        var form = new Form1();
        form.Show();
        var boxes = All(form).OfType<TextBox>().ToList();
        // The login box is told apart from the password box only by UseSystemPasswordChar.
        boxes.Single(x => !x.UseSystemPasswordChar).Text = login;
        boxes.Single(x => x.UseSystemPasswordChar).Text = password;
        Dismiss(() => Button(form, "Войти").PerformClick());
        return form;
    }

    /// <summary>
    /// Runs the action while a timer closes the message box it opens, and returns that box's text.
    /// </summary>
    private static string Dismiss(Action action)
    {
        var text = "";
        using var timer = new Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // ToList takes a copy, so closing forms does not change the collection being iterated;
            // every open form other than Form1 is treated as a message box.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(x => x is not Form1).ToList())
            {
                // Mono draws the message itself and keeps it in this field of its message box form.
                text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
                // Each box closed overwrites text, so when several are open only the last one's
                // text is returned.
                box.Close();
            }
        };
        timer.Start();
        // A modal box runs its own message loop, in which this timer still ticks; if no box opens,
        // the empty text is returned.
        action();
        return text;
    }

    private static void Type(DataGridView grid, int row, string column, string text)
    {
        // Setting CurrentCell is needed because BeginEdit acts on the current cell.
        grid.CurrentCell = grid.Rows[row].Cells[column];
        grid.BeginEdit(true);
        grid.EditingControl.Text = text;
        // EndEdit commits the edited text to the cell, as leaving the cell would.
        grid.EndEdit();
    }

    private static int RowIndex(DataGridView grid, string column, object value)
    {
        // Returns -1 when no row matches; Equals compares boxed values, so the value must have the
        // cell's type, for example an int id from Scalar against an int cell.
        return grid.Rows.Cast<DataGridViewRow>().ToList().FindIndex(x => Equals(x.Cells[column].Value, value));
    }

    private static object Scalar(string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        for (var i = 0; i < values.Length; i++)
        {
            // Parameters are named p0, p1 and so on in the order given, to match @p0, @p1 in the
            // SQL.
            command.Parameters.AddWithValue($"p{i}", values[i]);
        }

        // ExecuteScalar yields the first column of the first row; a statement that returns no rows
        // gives null despite the !.
        return command.ExecuteScalar()!;
    }

    private static IEnumerable<Control> All(Control root)
    {
        // Walks the tree depth-first, listing each control before its children.
        return root.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }

    /// <summary>
    /// Single throws on zero or several matches, so each caption looked up must be unique on the
    /// form.
    /// </summary>
    private static Button Button(Form form, string text) => All(form).OfType<Button>().Single(x => x.Text == text);

    private static Label Label(Form form, string text) => All(form).OfType<Label>().Single(x => x.Text == text);

    private static ComboBox Combo(Form form) => All(form).OfType<ComboBox>().Single();

    private static DataGridView Grid(Form form) => All(form).OfType<DataGridView>().Single();
}
