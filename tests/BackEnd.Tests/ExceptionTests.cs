/*
 * Checks exception messages and that custom fields survive serialization. RoundTrip writes an
 * exception's data to a SerializationInfo and rebuilds it through the type's non-public
 * (SerializationInfo, StreamingContext) constructor.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using DevExpress.Data.Filtering.Exceptions;
using DevExpress.Xpo.Exceptions;
using Xunit;

namespace BackEnd.Tests {
	public class ExceptionTests {
		/// <summary>
		/// Looks only for a non-public serialization constructor; if there is none, ctor is null
		/// and Invoke throws NullReferenceException.
		/// </summary>
		static T RoundTrip<T>(T exception) where T : Exception {
			Assert.True(typeof(T).IsSerializable);
			SerializationInfo info = new SerializationInfo(typeof(T), new FormatterConverter());
			StreamingContext context = new StreamingContext(StreamingContextStates.All);
			exception.GetObjectData(info, context);
			ConstructorInfo ctor = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(SerializationInfo), typeof(StreamingContext) }, null);
			return (T)ctor.Invoke(new object[] { info, context });
		}
		[Fact]
		public void Job16_ExceptionMessageComesFromResAndFieldsSurviveSerialization() {
			CannotResolveClassInfoException e = new CannotResolveClassInfoException("Shop", "Shop.Customer");
			// The message is built from the assembly name and the type name given to the
			// constructor.
			Assert.Equal("Cannot resolve the class info of type Shop.Customer in assembly Shop.", e.Message);
			CannotResolveClassInfoException copy = RoundTrip(e);
			Assert.Equal("Shop.Customer", copy.TypeName);
			Assert.Equal(e.Message, copy.Message);
			// The type id is kept after the round trip and also appears in the message.
			TypeNotFoundException typeNotFound = RoundTrip(new TypeNotFoundException(42));
			Assert.Equal(42, typeNotFound.TypeId);
			Assert.Contains("42", typeNotFound.Message);
			Assert.Equal("bad path", RoundTrip(new InvalidPropertyPathException("bad path")).Message);
			Assert.Equal("bad text", RoundTrip(new CriteriaParserException("bad text")).Message);
		}
		[Fact]
		public void Job16_ObjectCacheExceptionWithoutInnerExceptionNamesTypeAndKey() {
			// The type named in the message is that of the value passed, a string, and the
			// expected text ends with a space.
			ObjectCacheException e = new ObjectCacheException(7, "text");
			Assert.Null(e.InnerException);
			Assert.Equal("An object of type String with key 7 cannot be added to the object cache. ", e.Message);
		}
	}
}
