/*
 * Stores articles in insertion order while letting callers look them up by their Id, through the
 * list and optional lookup dictionary of the base KeyedCollection. The base class rejects a second
 * article whose Id equals an existing one under the supplied comparer.
 */
namespace Internals.Collections.Generic
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    internal class ArticleCollection<TIdentifier, TArticle> : KeyedCollection<TIdentifier, TArticle> where TArticle : class, IArticle<TIdentifier>
    {
        #region Constructors

        public ArticleCollection(IEqualityComparer<TIdentifier> comparer, int dictionaryCreationThreshold) : base(comparer, dictionaryCreationThreshold)
        {

        }

        public ArticleCollection(IEqualityComparer<TIdentifier> comparer) : base(comparer)
        {

        }

        public ArticleCollection() : base()
        {

        }

        #endregion

        #region Methods

        /// <summary>
        /// Null items are rejected here, before any Id is read.
        /// </summary>
        protected override TIdentifier GetKeyForItem(TArticle item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            return item.Id;
        }

        #endregion
    }
}
