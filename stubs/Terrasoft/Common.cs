// Stand-in for the platform's Terrasoft.Common: the extensions and the exception that src/ uses.
namespace Terrasoft.Common
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Linq;

	public class ItemNotFoundException : Exception
	{
		public ItemNotFoundException(string message) : base(message) { }
	}

	public static class Extensions
	{
		public static bool IsEmpty(this Guid value) => value == Guid.Empty;

		public static bool IsNotEmpty(this Guid value) => value != Guid.Empty;

		public static bool IsEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();

		public static IEnumerable<List<T>> SplitOnChunks<T>(this IEnumerable<T> source, int chunkSize) =>
			source.Chunk(chunkSize).Select(chunk => chunk.ToList());

		public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
		{
			foreach (var item in source) {
				action(item);
			}
		}

		public static T GetColumnValue<T>(this IDataReader reader, string name)
		{
			var ordinal = reader.GetOrdinal(name);
			return reader.IsDBNull(ordinal) ? default(T) : ((DbDataReader)reader).GetFieldValue<T>(ordinal);
		}
	}
}
