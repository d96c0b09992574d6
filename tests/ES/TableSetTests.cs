/*
 * Tests of table sets over a small catalog: three items, two categories and three memberships,
 * with rifle and pistol in weapon and helmet in clothes. They check adding, replacing and deleting
 * rows, copying, a two-table join and the merge join underneath it, full packing, diffs applied to
 * their base, and the JSON text form. Catalog builds fresh tables for each test, so no test sees
 * another's changes.
 */
using System.Linq;
using Common;
using ES;
using Xunit;

namespace Tests.ES
{
	// the table sets the lobby sends, as the lobby code builds and packs them
	public class TableSetTests
	{
		static TableSetTests()
		{
			// Runs once, before any test in this class touches a table set.
			ILUtilities.Initer.Init();
		}

		static ItemTables Catalog()
		{
			var items = new ItemTables();
			items.item.Add(10, new Item { name = "rifle" });
			items.item.Add(11, new Item { name = "pistol" });
			items.item.Add(12, new Item { name = "helmet" });
			items.category.Add(20, new Category { name = "weapon" });
			items.category.Add(21, new Category { name = "clothes" });
			items.categoryMembership.Add(30, new CategoryMembership { item = 10, category = 20 });
			items.categoryMembership.Add(31, new CategoryMembership { item = 11, category = 20 });
			items.categoryMembership.Add(32, new CategoryMembership { item = 12, category = 21 });
			return items;
		}

		[Fact]
		public void RowsWrittenDeletedAndReadBack()
		{
			var items = Catalog();
			items.item.Delete(11);
			items.item.AddReplace(12, new Item { name = "cap" });
			// Add on an id that already exists keeps the existing row, so 12 stays "cap" rather
			// than "ignored".
			items.item.Add(12, new Item { name = "ignored" });

			// After deleting 11 the first count entries of ids are 10 and 12, in ascending order.
			Assert.Equal(new ulong[] { 10, 12 }, items.item.ids.Take(items.item.count));
			Assert.False(items.item.Exists(11));
			Assert.Equal("cap", items.item.GetCopy(12).name);

			var copy = new ItemTables();
			copy.Copy(items);
			// Clearing the source leaves the copy intact, so Copy does not share rows with its
			// source.
			items.Clear();
			Assert.Equal(0, items.item.count);
			Assert.Equal("rifle", copy.item.GetCopy(10).name);
		}

		static (ulong, ulong)[] Members(string category, ItemTables items, QueryExecutor qe)
		{
			// The first Join walks membership rows. The second matches each membership's category
			// field against category ids, and Exec hands each matched pair of rows to the callback
			// by ref.
			var query = new Query()
				.Join<ItemTables>().Components<CategoryMembership>(ts => ts.categoryMembership)
				.Join<ItemTables>(ts => ts.categoryMembership, c => c.category).Components<Category>(ts => ts.category)
				.Prepare(qe);
			var found = new System.Collections.Generic.List<(ulong, ulong)>();
			query.Exec(found, items, items, (System.Collections.Generic.List<(ulong, ulong)> list, ulong membershipId, ref CategoryMembership membership, ulong categoryId, ref Category c) =>
			{
				// The category name is filtered inside the callback, and each hit yields (member
				// item, category id).
				if (c.name == category)
					list.Add((membership.item, categoryId));
			});
			return found.ToArray();
		}

		[Fact]
		public void JoinMatchesRowsByKey()
		{
			var qe = new QueryExecutor(null);
			var items = Catalog();

			Assert.Equal(new (ulong, ulong)[] { (10, 20), (11, 20) }, Members("weapon", items, qe));
			Assert.Equal(new (ulong, ulong)[] { (12, 21) }, Members("clothes", items, qe));

			// a key that no row of the joined table has matches nothing
			items.category.Delete(21);
			// Membership 32 still points at category 21, but with that row gone the join pairs it
			// with nothing.
			Assert.Empty(Members("clothes", items, qe));
		}

		[Fact]
		public void JoinOfSeveralRowsOnOneKey()
		{
			var left = new ulong[] { 1, 2, 2, 5 };
			var right = new ulong[] { 2, 3, 5 };
			var pos1 = new int[8];
			var pos2 = new int[8];

			// Both key arrays are ascending. Left index 1 (key 2) and index 2 (key 2) both match
			// right index 0, and left index 3 (key 5) matches right index 2, giving 3 pairs. The
			// output arrays have room for 8.
			int n = QueryExecutor.Join(left, 4, right, 3, pos1, pos2);

			Assert.Equal(3, n);
			Assert.Equal(new[] { 1, 2, 3 }, pos1.Take(n));
			Assert.Equal(new[] { 0, 0, 2 }, pos2.Take(n));
			// An empty right side yields no matches.
			Assert.Equal(0, QueryExecutor.Join(left, 4, right, 0, pos1, pos2));
		}

		[Fact]
		public void FullPackRoundTrip()
		{
			var buffer = new byte[4096];
			TableSetPacker.PackFull(Catalog(), new BitPacker(buffer));

			var items = new ItemTables();
			// A fresh BitPacker over the same buffer reads from the start, where PackFull began
			// writing.
			TableSetPacker.UnpackFull(items, new BitPacker(buffer));

			Assert.Equal(3, items.item.count);
			Assert.Equal("pistol", items.item.GetCopy(11).name);
			Assert.Equal(21ul, items.categoryMembership.GetCopy(32).category);
		}

		[Fact]
		public void DiffAppliedToItsBase()
		{
			var packer = new TablePacker();
			var from = Catalog();
			var to = Catalog();
			to.item.Delete(11);
			to.categoryMembership.Delete(31);
			to.item.Add(13, new Item { name = "knife" });
			to.categoryMembership.Add(33, new CategoryMembership { item = 13, category = 20 });
			to.item.AddReplace(12, new Item { name = "cap" });

			var buffer = new byte[4096];
			// Against from, the diff holds two deletions (item 11, membership 31), two additions
			// (item 13, membership 33) and one replacement (item 12).
			TableSetPacker.Diff(packer, from, to, new BitPacker(buffer));
			var result = new ItemTables();
			// Apply rebuilds the target from the same base plus the diff, so result must equal to.
			TableSetPacker.Apply(packer, from, result, new BitPacker(buffer));

			Assert.Equal(new ulong[] { 10, 12, 13 }, result.item.ids.Take(result.item.count));
			Assert.Equal("cap", result.item.GetCopy(12).name);
			Assert.Equal(13ul, result.categoryMembership.GetCopy(33).item);
			Assert.False(result.categoryMembership.Exists(31));

			// against an empty base every row is new
			var empty = new ItemTables();
			buffer = new byte[4096];
			// With an empty base every row of to goes into the diff as an addition, giving three
			// items: 10, 12 and 13.
			TableSetPacker.Diff(packer, empty, to, new BitPacker(buffer));
			result = new ItemTables();
			TableSetPacker.Apply(packer, empty, result, new BitPacker(buffer));
			Assert.Equal(3, result.item.count);
			Assert.Equal("knife", result.item.GetCopy(13).name);
			Assert.Equal(20ul, result.categoryMembership.GetCopy(30).category);
		}

		[Fact]
		public void TextFormRoundTripKeepsRowsAndIdRange()
		{
			var cards = new CardTables();
			cards.card.Add(5, new Card { name = "weapon_worn" });
			// Two Next calls move nextID past its starting value, so the round trip must carry the
			// id counter and not only the rows.
			cards.megaCardEntity.Next();
			cards.megaCardEntity.Next();

			var loaded = new CardTables();
			// PackJSON's text is split into lines because UnpackJSON reads an array of lines.
			loaded.UnpackJSON(cards.PackJSON().Split('\n'));

			Assert.Equal("weapon_worn", loaded.card.GetCopy(5).name);
			Assert.Equal(cards.megaCardEntity.nextID, loaded.megaCardEntity.nextID);
		}
	}
}
