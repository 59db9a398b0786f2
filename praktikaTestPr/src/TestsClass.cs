/*
 * Unit tests for Form1's identifier quoting, its column setup for a table, and its per-table admin
 * flag, all using one shared Form1 instance.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Data;

namespace praktika.TestPr
{
    [TestClass]
    public class TestsClass
    {
        /// <summary>
        /// Shared by the tests; PrepareTable and tables are instance members, while Q is static.
        /// </summary>
        private readonly Form1 form = new Form1();

        [TestMethod]
        public void Q_ShouldWrapIdentifierWithQuotes()
        {
            Assert.AreEqual("\"users\"", Form1.Q("users"));
        }

        [TestMethod]
        public void Q_ShouldEscapeInnerQuotes()
        {
            // A quote inside the name is doubled, so user"name becomes "user""name" once wrapped.
            Assert.AreEqual("\"user\"\"name\"", Form1.Q("user\"name"));
        }

        [TestMethod]
        public void PrepareTable_PrimaryKeyShouldBeReadOnly()
        {
            var table = new DataTable();
            // The table holds only an id column, which PrepareTable is expected to mark read-only.
            table.Columns.Add("id");

            form.PrepareTable("authors", table);

            Assert.IsTrue(table.Columns["id"].ReadOnly);
        }

        [TestMethod]
        public void PrepareTable_NormalColumnShouldBeEditable()
        {
            var table = new DataTable();
            table.Columns.Add("name");

            form.PrepareTable("authors", table);

            Assert.IsFalse(table.Columns["name"].ReadOnly);
        }

        [TestMethod]
        public void UsersTable_ShouldBeAdminOnly()
        {
            Assert.IsTrue(form.tables["users"].AdminOnly);
        }
    }
}
