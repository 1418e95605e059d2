using System.Collections.Generic;
using Internals.Collections.Generic.Extensions;
using Internals.Limits;
using Xunit;

namespace DorneTia.Tests
{
	public class InternalsTests
	{
		[Fact]
		public void CopyToConvertsOnlyTheCollectionsElements()
		{
			var array = new[] { "a", "b", "c", "d" };

			// The two converted items are written from index 1, so elements 0 and 3 keep their
			// values.
			new List<int> { 1, 2 }.CopyTo(array, 1, value => value.ToString());

			Assert.Equal(new[] { "a", "1", "2", "d" }, array);
		}

		[Fact]
		public void RangeContainsARangeThatSharesItsBoundsUnlessOnlyItExcludesThem()
		{
			var range = new Range<int>(1, 5);

			Assert.True(range.Contains(new Range<int>(1, 3)));
			Assert.True(range.Contains(new Range<int>(3, 5)));
			// An exclusive range does not contain an inclusive one that touches its bound 1 or 5,
			// but does contain an exclusive range with the same bounds.
			Assert.False(new Range<int>(1, 5, RangeModes.ExclusiveMinMax).Contains(new Range<int>(1, 3)));
			Assert.False(new Range<int>(1, 5, RangeModes.ExclusiveMinMax).Contains(new Range<int>(3, 5)));
			Assert.True(new Range<int>(1, 5, RangeModes.ExclusiveMinMax).Contains(new Range<int>(1, 5, RangeModes.ExclusiveMinMax)));
		}
	}
}
