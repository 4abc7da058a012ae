/*
 * Maps the Category and Link tables onto one SQLite file through LINQ to SQL attributes, and every
 * ShopContext opens that same file.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using Mono.Data.Sqlite;

namespace VelraTra.Tests
{
    // The caller's part: a DataContext on SQLite (standing in for SQL Server) and its mapped tables.
    public class ShopContext : DataContext
    {
        /// <summary>
        /// All tests share this temp file, which DataTests deletes and rebuilds.
        /// </summary>
        public static readonly string File = Path.Combine(Path.GetTempPath(), "velratra-tests.db");

        public ShopContext() : base(new SqliteConnection("Data Source=" + File)) { }
    }

    [Table(Name = "Category")]
    public class Category
    {
        [Column(IsPrimaryKey = true)] public int Id { get; set; }
        [Column] public string Name { get; set; }
        [Column] public int? ParentId { get; set; }
        [Column] public bool? Locked { get; set; }
    }

    [Table(Name = "Link")]
    public class Link
    {
        /// <summary>
        /// Both columns form the key, so a role links to a category at most once.
        /// </summary>
        [Column(IsPrimaryKey = true)] public int CategoryId { get; set; }
        [Column(IsPrimaryKey = true)] public int RoleId { get; set; }
    }
}
