using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Shared.Storage.DocumentDb
{
    public static class DocumentConfiguration
    {
        public static DocumentConfiguration<T> Create<T>()
        {
            return new DocumentConfiguration<T>();
        }
    }

    /// <summary>
    /// How documents of one type are stored: the type name, the id, the timestamp that guards
    /// updates, the properties kept out of the body and how stored metadata is put back.
    /// </summary>
    public class DocumentConfiguration<T>
    {
        internal string DocumentType { get; private set; } = typeof(T).Name;
        internal Func<T, string> GetId { get; private set; }
        internal bool GenerateId { get; private set; }
        internal bool UseSequence { get; private set; } = true;
        internal Func<T, string> GetTimestamp { get; private set; }
        internal Func<string, string> GetNextTimestamp { get; private set; }
        internal List<string> NotSerialized { get; } = new List<string>();
        internal Func<T, DocumentMetadata, T> UpdateDocumentMetadata { get; private set; } = (d, m) => d;

        public DocumentConfiguration<T> SetDocumentType(string documentType)
        {
            DocumentType = documentType;
            return this;
        }

        /// <summary>
        /// With generateId, a document created without an id gets the next value of its type's
        /// sequence.
        /// </summary>
        public DocumentConfiguration<T> SetId(Func<T, string> getId, bool generateId)
        {
            GetId = getId;
            GenerateId = generateId;
            return this;
        }

        public DocumentConfiguration<T> DisableSequence()
        {
            UseSequence = false;
            return this;
        }

        /// <summary>
        /// An update must name the stored timestamp in this property; the next one is computed
        /// from it.
        /// </summary>
        public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string> timestamp, Func<string, string> getNextTimestamp)
        {
            GetTimestamp = timestamp;
            GetNextTimestamp = getNextTimestamp;
            return this;
        }

        public DocumentConfiguration<T> DoNotSerialize(Expression<Func<T, object>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            NotSerialized.Add(((MemberExpression)body).Member.Name);
            return this;
        }

        public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
        {
            UpdateDocumentMetadata = updateDocumentMetadata;
            return this;
        }
    }
}
