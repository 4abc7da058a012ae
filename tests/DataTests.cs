/*
 * Tests BusinessLayer against a small category tree kept in a SQLite file. xUnit makes a new
 * DataTests for each fact, so the constructor resets the data every time. Root(1) holds Books(2)
 * and Music(4), Books holds Novels(3) and Novels holds Poems(5). Role 10 links to categories 1 and
 * 2, and role 20 to category 1. Each test calls the layer, then checks the file through Row and
 * Ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Xunit;

namespace VelraTra.Tests
{
    // Each call takes a new BusinessLayer, as each web request does; the database is read through a new context.
    public class DataTests
    {
        public DataTests()
        {
            // Dropping the file is the reset, and File.Delete does not throw when the file is
            // absent.
            File.Delete(ShopContext.File);
            using (var db = new ShopContext())
            {
                db.ExecuteCommand("CREATE TABLE Category (Id INTEGER PRIMARY KEY, Name TEXT, ParentId INTEGER, Locked BIT)");
                db.ExecuteCommand("CREATE TABLE Link (CategoryId INTEGER, RoleId INTEGER, PRIMARY KEY (CategoryId, RoleId))");
                // Locked is left out, so every row starts with Locked null.
                db.ExecuteCommand("INSERT INTO Category (Id, Name, ParentId) VALUES (1, 'Root', NULL), (2, 'Books', 1), (3, 'Novels', 2), (4, 'Music', 1), (5, 'Poems', 3)");
                db.ExecuteCommand("INSERT INTO Link VALUES (1, 10), (2, 10), (1, 20)");
            }
        }

        static BusinessLayer<ShopContext> Layer() { return new BusinessLayer<ShopContext>(); }

        static Category Row(int id)
        {
            using (var db = new ShopContext()) return db.GetTable<Category>().SingleOrDefault(c => c.Id == id);
        }

        static int[] Ids()
        {
            using (var db = new ShopContext()) return db.GetTable<Category>().Select(c => c.Id).OrderBy(i => i).ToArray();
        }

        [Fact]
        public void InsertOrUpdateInsertsANewKeyAndUpdatesAnExistingOne()
        {
            Layer().InsertOrUpdate<Category>(HttpUtility.UrlEncode("{\"Id\":6,\"Name\":\"Games\",\"ParentId\":1}"));
            Layer().InsertOrUpdate<Category>(HttpUtility.UrlEncode("{\"Id\":2,\"Name\":\"Comics\",\"ParentId\":4}"));
            // Get and InsertOrUpdate share this layer, so the object changed here is the one that
            // same layer read.
            var layer = Layer();
            var music = layer.Get<Category>(c => c.Id == 4);
            music.Name = "Songs";
            layer.InsertOrUpdate(music);
            Assert.Equal(new object[] { "Games", 1 }, new object[] { Row(6).Name, Row(6).ParentId });
            Assert.Equal(new object[] { "Comics", 4 }, new object[] { Row(2).Name, Row(2).ParentId });
            Assert.Equal("Songs", Row(4).Name);
        }

        [Fact]
        public void UpdateSetsOneFieldAndAMissingIdGivesNull()
        {
            Assert.Equal("Prose", Layer().Update<Category>(3, "Name", "Prose").Name);
            Assert.Equal("Prose", Row(3).Name);
            Assert.Null(Layer().Update<Category>(99, "Name", "None"));
        }

        [Fact]
        public void LockUnLockTogglesTheFieldAndSkipsAMissingId()
        {
            // Id 99 must be skipped without an error. Locked goes from null to true, then back to
            // false, and row 3, never named, keeps null.
            Layer().LockUnLock<Category>("[2,99]", "Locked");
            Assert.True(Row(2).Locked);
            Layer().LockUnLock<Category>("[2]", "Locked");
            Assert.False(Row(2).Locked);
            Assert.Null(Row(3).Locked);
        }

        [Fact]
        public void ListGivesAllRowsOrAFilteredSortedProjectedPage()
        {
            Assert.Equal(5, Layer().List<Category>().Count());
            // The filter drops Root, whose ParentId is null. Sorting the rest by Name gives Books,
            // Music, Novels, Poems, and with both numbers 2 the page holds the third and fourth
            // names.
            var page = Layer().List<Category>(2, 2, c => c.ParentId != null, c => c.Name, c => c.Name);
            Assert.Equal(new object[] { "Novels", "Poems" }, page);
        }

        [Fact]
        public void GetFindsOneRowWholeOrProjected()
        {
            Assert.Equal("Music", Layer().Get<Category>(c => c.Id == 4).Name);
            Assert.Equal("Books", Layer().Get<Category>(c => c.Id == 2, c => c.Name));
            Assert.Null(Layer().Get<Category>(c => c.Id == 99));
        }

        [Fact]
        public void RenderArrayMarksCheckedIds()
        {
            // Rows come in Id order, so index 3 is Music. Each dictionary holds id, text and
            // parent in that order, then a check entry: true for a listed id such as Music, false
            // otherwise, as for Root.
            var all = Layer().RenderArray<Category>("Id", "Name", "ParentId", new List<object> { 2, 4 });
            var music = (Dictionary<string, object>)all[3];
            Assert.Equal(5, all.Count);
            Assert.Equal(new object[] { 4, "Music", 1, true }, music.Values.ToArray());
            Assert.Equal(false, ((Dictionary<string, object>)all[0])["check"]);

            // A null parent field still yields an entry with a null value, and the filter leaves
            // only Novels.
            var some = Layer().RenderArray<Category>("Id", "Name", null, new List<object> { 3 }, c => c.ParentId == 2);
            Assert.Equal(new object[] { 3, "Novels", null, true }, ((Dictionary<string, object>)some.Single()).Values.ToArray());
        }

        [Fact]
        public void TreeReverseLinksFromTheRootDown()
        {
            // The ampersand checks that names are HTML-encoded in the links.
            using (var db = new ShopContext()) db.ExecuteCommand("UPDATE Category SET Name = 'Books & CDs' WHERE Id = 2");
            // The walk goes 3, 2, 1 up the parents and is written from the root down, joined by
            // the separator.
            Assert.Equal("<a href=\"/c?id=1\">Root</a> > <a href=\"/c?id=2\">Books &amp; CDs</a> > <a href=\"/c?id=3\">Novels</a>",
                Layer().TreeReverse<Category>(3, "ParentId", "Name", "/c?id=", " > "));
            // Root now points at itself and the expected result is Root alone, so the walk must
            // end on this loop. An unknown id gives an empty string, not null.
            using (var db = new ShopContext()) db.ExecuteCommand("UPDATE Category SET ParentId = 1 WHERE Id = 1");
            Assert.Equal("<a href=\"/c?id=1\">Root</a>", Layer().TreeReverse<Category>(1, "ParentId", "Name", "/c?id=", " > "));
            Assert.Equal("", Layer().TreeReverse<Category>(99, "ParentId", "Name", "/c?id=", " > "));
        }

        [Fact]
        public void InsertOrUpdateRecursiveInsertsAndMovesANodeUnderItsChild()
        {
            Layer().InsertOrUpdateRecursive(new Category { Id = 6, Name = "Games", ParentId = 1 }, "ParentId");
            // Books moves under its own child Novels. The expectations show Novels taking Books'
            // old parent 1, so no loop forms, and Poems stays under Novels.
            Layer().InsertOrUpdateRecursive(new Category { Id = 2, Name = "Books", ParentId = 3 }, "ParentId");
            Assert.Equal("Games", Row(6).Name);
            Assert.Equal(3, Row(2).ParentId);
            Assert.Equal(1, Row(3).ParentId);
            Assert.Equal(3, Row(5).ParentId);
        }

        [Fact]
        public void InsertAllInOneReplacesTheLinksOfOneValue()
        {
            // Role 10's links to 1 and 2 become links to 3 and 4, while role 20's link stays as it
            // was.
            Layer().InsertAllInOne<Link>(new List<object> { 3, 4 }, "CategoryId", "RoleId", 10);
            using (var db = new ShopContext())
            {
                var links = db.GetTable<Link>().OrderBy(l => l.RoleId).ThenBy(l => l.CategoryId).AsEnumerable().Select(l => l.RoleId + ":" + l.CategoryId);
                Assert.Equal(new[] { "10:3", "10:4", "20:1" }, links.ToArray());
            }
        }

        [Fact]
        public void DeleteRemovesByKeyByJsonIdsAndBySubtree()
        {
            // The missing id 99 must not throw either way. Removing Root leaves Books, so a plain
            // delete does not take children along.
            Layer().Delete<Category>(4);
            Layer().Delete<Category>(99);
            Layer().Delete<Category>("[1,99]");
            Assert.Equal(new[] { 2, 3, 5 }, Ids());
            // Novels points at itself, so the subtree walk meets a loop. Novels and Poems go, and
            // Books stays.
            using (var db = new ShopContext()) db.ExecuteCommand("UPDATE Category SET ParentId = 3 WHERE Id = 3");
            Layer().DeleteRecursive<Category>("[3]", "ParentId");
            Assert.Equal(new[] { 2 }, Ids());
        }

        [Fact]
        public void DeserializeReadsUrlEncodedUtf8Json()
        {
            // UrlEncode writes é and & as UTF-8 percent escapes, which the layer must decode
            // before reading the JSON.
            var item = Layer().Deserialize<Category>(HttpUtility.UrlEncode("{\"Id\":7,\"Name\":\"Café & Co\"}"));
            Assert.Equal("Café & Co", Layer().GetValue(item, "Name"));
            Assert.Equal(7, item.Id);
        }

        [Fact]
        public void PredicateBuilderAndMatchesEveryCondition()
        {
            // One field gives one equality, and a dictionary adds one equality per entry that must
            // all hold: ParentId 1 alone would also match Books, and Name Music narrows it to 4.
            var one = Layer().List<Category>().Where(PredicateBuilder.And<Category>("Name", "Books"));
            var both = Layer().List<Category>().Where(PredicateBuilder.And<Category>(new Dictionary<string, object> { { "ParentId", 1 }, { "Name", "Music" } }));
            Assert.Equal(2, one.Single().Id);
            Assert.Equal(4, both.Single().Id);
        }

        [Fact]
        public void PredicateBuilderOrMatchesAnyCondition()
        {
            var one = Layer().List<Category>().Where(PredicateBuilder.Or<Category>("Name", "Books"));
            // Any entry matching is enough: Name Books gives 2 and Id 4 gives 4.
            var either = Layer().List<Category>().Where(PredicateBuilder.Or<Category>(new Dictionary<string, object> { { "Name", "Books" }, { "Id", 4 } }));
            Assert.Equal(new[] { 2 }, one.Select(c => c.Id).ToArray());
            Assert.Equal(new[] { 2, 4 }, either.Select(c => c.Id).OrderBy(i => i).ToArray());
        }

        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            string cipher = Extension.Encrypt("secret text", true);
            Assert.NotEqual("secret text", cipher);
            Assert.Equal("secret text", Extension.Decrypt(cipher, true));
        }
    }
}
