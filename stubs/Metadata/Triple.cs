// Stand-in for the PythiaLite engine's triple types (PythiaMixed): a subject, a predicate and an int, double or string object.
using System;

namespace PythiaMixed
{
    /// <summary>
    /// A stored triple or a search pattern; in a pattern "" matches anything.
    /// </summary>
    public interface ITriple
    {
        string Subject { get; }
        string Predicate { get; }
        object Object { get; }
    }

    public class Triple : ITriple
    {
        public Triple(string subject, string predicate, int obj) : this(subject, predicate, (object)obj) { }

        public Triple(string subject, string predicate, double obj) : this(subject, predicate, (object)obj) { }

        public Triple(string subject, string predicate, string obj) : this(subject, predicate, (object)obj) { }

        internal Triple(string subject, string predicate, object obj)
        {
            Subject = subject;
            Predicate = predicate;
            Object = obj;
        }

        public string Subject { get; private set; }
        public string Predicate { get; private set; }
        public object Object { get; private set; }
    }

    /// <summary>
    /// Thrown by LoadAsset/LoadAssetWithId for an asset whose original URI or id is already loaded.
    /// </summary>
    public class DuplicateAssetDetectedException : Exception
    {
        public DuplicateAssetDetectedException(string message) : base(message) { }
    }
}
