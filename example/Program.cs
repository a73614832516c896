// The library's example: two persistent classes with an association, saved in a unit of work
// over an in-memory store, loaded back in a second session with a criteria string and a sort,
// one of them deleted.
using System;
using System.Data;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace Example {
	/// <summary>
	/// Author and Book are paired by the shared association name "Author-Books" on Books and on
	/// Book.Author. Key(true) sets AutoGenerate, so Oid asks for a generated key.
	/// </summary>
	public class Author : XPBaseObject {
		public Author(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		public string Name { get; set; }
		XPCollection<Book> books;
		[Association("Author-Books")]
		public XPCollection<Book> Books {
			get {
				// The collection is built on the first read, bound to this owner and to the Books
				// member's metadata. Every later read returns that same instance.
				if(books == null)
					books = new XPCollection<Book>(Session, this, ClassInfo.GetMember("Books"));
				return books;
			}
		}
	}
	public class Book : XPBaseObject {
		public Book(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		public string Title { get; set; }
		public int Year { get; set; }
		Author author;
		[Association("Author-Books")]
		public Author Author {
			get { return author; }
			set { Author old = author; author = value; OnChanged("Author", old, value); }
		}
	}
	static class Program {
		static void Main() {
			// Both sessions below share this one layer, so the second session reads what the unit
			// of work committed. DatabaseAndSchema lets the store create missing tables and
			// columns.
			IDataLayer layer = new SimpleDataLayer(new XPDictionary(), new InMemoryDataStore(new DataSet(), AutoCreateOption.DatabaseAndSchema));
			UnitOfWork unitOfWork = new UnitOfWork(layer);
			Author author = new Author(unitOfWork);
			author.Name = "Ursula";
			foreach(string[] book in new string[][] { new string[] { "The Dispossessed", "1974" }, new string[] { "The Lathe of Heaven", "1971" }, new string[] { "Lavinia", "2008" } }) {
				Book b = new Book(unitOfWork);
				b.Title = book[0];
				// int.Parse throws a FormatException on a year that is not a number.
				b.Year = int.Parse(book[1]);
				author.Books.Add(b);
			}
			author.Save();
			// The second session reads from the store, so the commit must come before it.
			unitOfWork.CommitChanges();

			Session session = new Session(layer);
			// Only The Dispossessed (1974) and The Lathe of Heaven (1971) match Year < 2000. An
			// ascending sort on Year puts The Lathe of Heaven (1971) first.
			XPCollection<Book> books = new XPCollection<Book>(session, CriteriaOperator.Parse("Author.Name = 'Ursula' And Year < 2000"), new SortProperty("Year", SortingDirection.Ascending));
			foreach(Book book in books)
				Console.WriteLine("{0} ({1}) by {2}", book.Title, book.Year, book.Author.Name);
			// After the sort, books[0] is The Lathe of Heaven.
			books[0].Delete();
			Author loaded = (Author)session.FindObject(typeof(Author), CriteriaOperator.Parse("Name = 'Ursula'"));
			// Book objects are counted through a fresh Session on the same layer, with no
			// criteria.
			Console.WriteLine("{0} has {1} books left", loaded.Name, new Session(layer).GetObjects(session.GetClassInfo<Book>(), null, null, 0).Count);
		}
	}
}
