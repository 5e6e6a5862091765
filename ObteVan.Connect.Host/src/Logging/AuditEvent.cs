/*
 * The data contract for one audit record, which AuditLogger serializes to XML and posts to the
 * audit endpoint. Each member has a fixed Order, so the elements appear in that sequence, and the
 * empty namespace keeps them unqualified. AuditLogger's CreateEvent sets only the identifier,
 * message, time and the two codes; every other member keeps its default.
 */
using System;
using System.Runtime.Serialization;

namespace ObteVan.Connect.Host.Logging
{
    [DataContract(Namespace = "")]
    public class AuditEvent
    {
        [DataMember(Order = 1)]
        public string EventId
        {
            get;
            set;
        }

        /// <summary>
        /// This property is backed by a field, unlike most members, so an unset value starts as
        /// tick zero with UTC kind rather than Unspecified.
        /// </summary>
        [DataMember(Order = 2)]
        public DateTime EventTimeUtc
        {
            get
            {
                return _eventTimeUtc;
            }
            set
            {
                _eventTimeUtc = value;
            }
        }

        [DataMember(Order = 3)]
        public string EventType
        {
            get;
            set;
        }

        [DataMember(Order = 4)]
        public long EventSequence
        {
            get;
            set;
        }

        [DataMember(Order = 5)]
        public long EventOccurrence
        {
            get;
            set;
        }

        [DataMember(Order = 6)]
        public int EventCode
        {
            get;
            set;
        }

        [DataMember(Order = 7)]
        public int EventDetailCode
        {
            get;
            set;
        }

        [DataMember(Order = 8)]
        public string Message
        {
            get;
            set;
        }

        [DataMember(Order = 9)]
        public string ApplicationPath
        {
            get;
            set;
        }

        [DataMember(Order = 10)]
        public string ApplicationVirtualPath
        {
            get;
            set;
        }

        [DataMember(Order = 11)]
        public string MachineName
        {
            get;
            set;
        }

        [DataMember(Order = 12)]
        public Uri RequestUrl
        {
            get;
            set;
        }

        [DataMember(Order = 13)]
        public string ExceptionType
        {
            get;
            set;
        }

        [DataMember(Order = 14)]
        public string ObjectId
        {
            get;
            set;
        }

        [DataMember(Order = 15)]
        public string ApplicationId
        {
            get;
            set;
        }

        /// <summary>
        /// AuditLogger does not set Created, so the events it posts carry the field's default.
        /// </summary>
        [DataMember(Order = 16)]
        public DateTime Created
        {
            get
            {
                return _created;
            }
            set
            {
                _created = value;
            }
        }

        [DataMember(Order = 17)]
        public string Culture
        {
            get;
            set;
        }

        /// <summary>
        /// The property is nullable, so an unknown duration serializes as nil rather than zero.
        /// </summary>
        [DataMember(Order = 18)]
        public long? TimeElapsed
        {
            get;
            set;
        }

        [DataMember(Order = 19)]
        public string Details
        {
            get;
            set;
        }

        [DataMember(Order = 20)]
        public string System
        {
            get;
            set;
        }

        [DataMember(Order = 21)]
        public string InstanceId
        {
            get;
            set;
        }

        [DataMember(Order = 22)]
        public string UserHostAddress
        {
            get;
            set;
        }

        /// <summary>
        /// This holds text, not an exception object, so any exception detail must be formatted
        /// before it is assigned.
        /// </summary>
        [DataMember(Order = 23)]
        public string Exception
        {
            get;
            set;
        }

        /// <summary>
        /// Tick zero is the smallest DateTime. Giving it UTC kind makes an unset EventTimeUtc or
        /// Created serialize with a UTC marker.
        /// </summary>
        private DateTime _eventTimeUtc = new DateTime(0L, DateTimeKind.Utc);
        private DateTime _created = new DateTime(0L, DateTimeKind.Utc);
    }
}
