/*
 * Covers deferred deletion: a deleted object keeps its row, marked through GCRecord, sessions stop
 * returning it, and Purger later removes the marked rows that no live object still needs. Rows
 * counts straight from the DataSet, so marked rows are included in its count.
 */
using System;
using System.Data;
using BackEnd.Tests.Shop;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata;
using Xunit;

namespace BackEnd.Tests {
	public class PurgeTests {
		readonly DataSet data = new DataSet();
		readonly Session session;
		public PurgeTests() {
			session = new Session(new SimpleDataLayer(new XPDictionary(), new InMemoryDataStore(data, AutoCreateOption.DatabaseAndSchema)));
		}
		Article NewArticle(string title) {
			Article article = new Article(session);
			article.Title = title;
			article.Save();
			return article;
		}
		int Rows() {
			return data.Tables[session.GetClassInfo<Article>().TableName].Rows.Count;
		}
		[Fact]
		public void Job06_DeferredDeletionMarksTheRowAndPurgeRemovesIt() {
			Feature feature = new Feature(session);
			feature.Save();
			Article article = NewArticle("Old");
			NewArticle("Kept");
			article.Delete();
			feature.Delete();
			Assert.Equal(3, Rows());
			Assert.NotNull(session.GetClassInfo<Article>().GetMember("GCRecord").GetValue(article));
			// The deleting session no longer finds the object by key, and a second session's
			// queries skip it as well.
			Assert.Null(session.GetObjectByKey(session.GetClassInfo<Article>(), article.Oid));
			Session second = new Session(session.DataLayer);
			Assert.Single(second.GetObjects(second.GetClassInfo<Article>(), null, null, 0));
			Assert.Null(second.FindObject(typeof(Article), CriteriaOperator.Parse("Title = 'Old'")));
			// The purger gets a new dictionary and data layer over the same DataSet, so it works
			// from the stored rows alone.
			Purger purger = new Purger(new Session(new SimpleDataLayer(new XPDictionary(), new InMemoryDataStore(data, AutoCreateOption.DatabaseAndSchema))));
			Assert.Equal(2, purger.Purge().Purged);
			Assert.Equal(1, Rows());
			Assert.Empty(data.Tables[session.GetClassInfo<Feature>().TableName].Rows);
			// Nothing marked remains, so a second purge processes no rows.
			Assert.Equal(0, purger.Purge().Processed);
		}
		[Fact]
		public void PurgeKeepsWhatLiveObjectsReferToAndDeletesGroupsThatOnlyReferToEachOther() {
			Article first = NewArticle("A");
			Article second = NewArticle("B");
			first.Previous = second;
			second.Previous = first;
			session.Save(new object[] { first, second });
			Article referenced = NewArticle("C");
			Article behindReferenced = NewArticle("D");
			referenced.Previous = behindReferenced;
			referenced.Save();
			session.BeginTransaction();
			foreach(Article article in new Article[] { first, second, referenced, behindReferenced })
				article.Delete();
			session.CommitTransaction();
			Comment comment = new Comment(session);
			comment.Article = referenced;
			comment.Save();
			// Of the four deleted articles, the pair referring only to each other is purged;
			// referenced stays because the live comment points at it, the one count in
			// ReferencedByNonDeletedObjects, and behindReferenced stays because the kept article
			// points at it, which leaves 2 rows.
			PurgeResult result = new Purger(session).Purge();
			Assert.Equal(4, result.Processed);
			Assert.Equal(2, result.Purged);
			Assert.Equal(2, result.NonPurged);
			Assert.Equal(1, result.ReferencedByNonDeletedObjects);
			Assert.Equal(2, Rows());
		}
	}
}
