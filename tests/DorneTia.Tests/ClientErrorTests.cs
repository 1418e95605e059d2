using System;
using DorneTiaExtensionContainer.Communication;
using Xunit;

namespace DorneTia.Tests
{
	public class ClientErrorTests
	{
		[Fact]
		public void ErrorFromAnAggregateExceptionKeepsItsInnerErrors()
		{
			// The aggregate converts implicitly to a ClientError, and its inner exceptions are
			// expected in the same order.
			ClientError error = new AggregateException(new InvalidOperationException("first"), new ArgumentException("second"));

			Assert.NotEqual(ClientError.NoError, error.Code);
			Assert.Collection(error.Errors,
				inner => Assert.Contains("first", inner.Message),
				inner => Assert.Contains("second", inner.Message));
		}
	}
}
