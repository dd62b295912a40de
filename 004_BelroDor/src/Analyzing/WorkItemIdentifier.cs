/*
 * Encodes a work item's state and key in one integer plus an optional string. Zero means not yet
 * saved, positive is an existing numeric ID, int.MinValue marks a string key, and other negatives
 * are dry-run IDs. Each getter accepts certain states and throws BelroDorException for the rest.
 * The generic factory is where inputs are checked: it creates new, dry-run and existing
 * identifiers through constructor delegates that each subclass supplies.
 */
using System;
using System.Globalization;
using BelroDor.Utils;

namespace BelroDor.Analyzing
{
    public abstract class WorkItemIdentifier
    {
        /// <summary>
        /// A string identifier stores this value in _id, which is why IsDryRun has to exclude it.
        /// </summary>
        private const int StringIdMarker = int.MinValue;

        private readonly int _id;
        private readonly string _stringId;

        public abstract string WorkItemType { get; }

        /// <summary>
        /// These four states are mutually exclusive and are decided by _id alone.
        /// </summary>
        public bool IsNew => _id == 0;

        public bool IsExisting => _id > 0;

        public bool IsDryRun => _id < 0 && !IsStringId;

        public bool IsStringId => _id == StringIdMarker;

        protected WorkItemIdentifier(int id)
        {
            _id = id;
        }

        protected WorkItemIdentifier(string stringId)
        {
            _stringId = stringId;
            _id = StringIdMarker;
        }

        /// <summary>
        /// Rejects only new and string identifiers, so a dry-run identifier returns its negative
        /// number.
        /// </summary>
        public int GetNumericId()
        {
            if (IsNew)
            {
                throw new BelroDorException($"The ID of a new {WorkItemType} cannot be retrieved before saving it.");
            }

            AssertNumeric();
            return _id;
        }

        public int GetExistingNumericId()
        {
            AssertExisting();
            AssertNumeric();
            return _id;
        }

        public string GetExistingStringId()
        {
            AssertExisting();
            AssertString();
            return _stringId;
        }

        /// <summary>
        /// No state check is made, so any string identifier returns its key.
        /// </summary>
        public string GetStringId()
        {
            AssertString();
            return _stringId;
        }

        /// <summary>
        /// E.g. existing 42 gives "42" and string key "ABC" gives "ABC"; new and dry-run
        /// identifiers throw.
        /// </summary>
        public string GetExistingIdAsString()
        {
            AssertExisting();
            if (IsStringId)
            {
                return _stringId;
            }
            return _id.ToString();
        }

        private void AssertNumeric()
        {
            if (IsStringId)
            {
                throw new BelroDorException($"The numeric ID of a {WorkItemType} cannot be retrieved because it has a string key: {_stringId}.");
            }
        }

        private void AssertString()
        {
            if (!IsStringId)
            {
                throw new BelroDorException($"The string ID of a {WorkItemType} cannot be retrieved because it has a numeric ID: {_id}.");
            }
        }

        /// <summary>
        /// String identifiers pass too, because they are neither new nor dry-run.
        /// </summary>
        private void AssertExisting()
        {
            if (IsExisting)
            {
                return;
            }

            if (IsNew)
            {
                throw new BelroDorException($"The ID of a new {WorkItemType} cannot be retrieved before saving it.");
            }

            if (IsDryRun)
            {
                throw new BelroDorException($"The {WorkItemType} has a dry-run ID and it cannot be used for accessing real Azure DevOps services.");
            }
        }

        /// <summary>
        /// E.g. _id -3 prints "DRYRUN-3" and _id 0 prints "&lt;new&gt;".
        /// </summary>
        public override string ToString()
        {
            if (IsNew)
            {
                return "<new>";
            }
            if (IsDryRun)
            {
                return $"DRYRUN-{-_id}";
            }

            if (IsStringId)
            {
                return _stringId;
            }

            return _id.ToString();
        }

        /// <summary>
        /// The work item type is not compared, so identifiers of different subclasses with the same
        /// key are equal.
        /// </summary>
        protected bool Equals(WorkItemIdentifier other)
        {
            return _id == other._id && _stringId == other._stringId;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (!(obj is WorkItemIdentifier))
            {
                return false;
            }

            return Equals((WorkItemIdentifier)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // String identifiers all share the marker in _id, so their hashes differ only
                // through the string.
                return (_id * 397) ^ (_stringId != null ? _stringId.GetHashCode() : 0);
            }
        }

        /// <summary>
        /// The static object.Equals handles null on either side before it calls the override.
        /// </summary>
        public static bool operator ==(WorkItemIdentifier left, WorkItemIdentifier right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(WorkItemIdentifier left, WorkItemIdentifier right)
        {
            return !Equals(left, right);
        }
    }

    /// <summary>
    /// Creates identifiers of one subclass through its constructor delegates; the string-ID
    /// delegate is optional.
    /// </summary>
    public class WorkItemIdentifierFactory<TIdentifier> where TIdentifier : WorkItemIdentifier
    {
        private readonly Func<int, TIdentifier> _ctor;
        private readonly Func<string, TIdentifier> _stringIdCtor;

        public WorkItemIdentifierFactory(Func<int, TIdentifier> ctor, Func<string, TIdentifier> stringIdCtor = null)
        {
            _ctor = ctor;
            _stringIdCtor = stringIdCtor;
        }

        public TIdentifier CreateNew()
        {
            return _ctor(0);
        }

        /// <summary>
        /// This field is static in a generic class, so each identifier type keeps its own count;
        /// successive calls give -1, -2, -3.
        /// </summary>
        private static int _dryRunIdGenerator = 0;

        public TIdentifier CreateDryRun()
        {
            return _ctor(--_dryRunIdGenerator);
        }

        public TIdentifier CreateExistingFromNumericId(int id)
        {
            // Zero and negatives are refused, so an existing ID can never be taken for a new or
            // dry-run one.
            if (id <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(id), "The ID must be a number greater than 0");
            }

            return _ctor(id);
        }

        /// <summary>
        /// A null ID gives a null identifier instead of throwing.
        /// </summary>
        public TIdentifier CreateExistingFromNumericIdOrNull(int? id)
        {
            return id == null ? null : CreateExistingFromNumericId(id.Value);
        }

        public TIdentifier CreateExistingFromStringId(string stringId)
        {
            if (stringId == null)
            {
                throw new ArgumentOutOfRangeException(nameof(stringId), "The string ID must be specified");
            }

            // A factory built without a string-ID delegate rejects string keys with
            // NotSupportedException.
            if (_stringIdCtor == null)
            {
                throw new NotSupportedException("This work item does not support string IDs");
            }

            return _stringIdCtor(stringId);
        }

        /// <summary>
        /// Anything int.TryParse accepts becomes numeric: " 7 " gives 7, while "-3" and "0" throw
        /// ArgumentOutOfRangeException. "ABC", or a number too large for int, becomes a string key.
        /// </summary>
        public TIdentifier CreateExisting(string stringOrNumericId)
        {
            if (!int.TryParse(stringOrNumericId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericId))
            {
                return CreateExistingFromStringId(stringOrNumericId);
            }

            return CreateExistingFromNumericId(numericId);
        }

        /// <summary>
        /// Copies the key into this factory's type. String keys go through the string constructor,
        /// and numeric IDs go through GetNumericId, which throws for a new identifier but passes a
        /// dry-run number through unchanged.
        /// </summary>
        public TIdentifier CreateFrom(WorkItemIdentifier workItemIdentifier)
        {
            if (workItemIdentifier.IsStringId)
            {
                return CreateExistingFromStringId(workItemIdentifier.GetExistingStringId());
            }

            return _ctor(workItemIdentifier.GetNumericId());
        }
    }
}
