using System;
using System.Collections.Generic;
using QuaviTra.Measurement;

namespace QuaviTra.CommProt
{
    /// <summary>
    /// Whenever a change of any property get by the underlying device this indicates, besides the lifetime of
    /// the actual instance of this class itself, that any previously gotten information you could have gotten
    /// before may be outdated. Refresh before further considerations.
    /// </summary>
    public class ExternalTransmitter
    {
        public UInt32 Id
        {
            get;
            private set;
        }

        public ExternalTransmitterCapabilities Capabilities
        {
            get;
            private set;
        }

        public MVCode TargetMVCode
        {
            get;
            private set;
        }
        public double TargetLowerValue
        {
            get;
            private set;
        }
        public double TargetUpperValue
        {
            get;
            private set;
        }

        public ExternalTransmitterType SourceType
        {
            get;
            private set;
        }

        public double SourceLowerValue
        {
            get;
            private set;
        }
        public double SourceUpperValue
        {
            get;
            private set;
        }

        /// <summary>
        /// Maps a source range onto a target quantity range. The values are a snapshot of the
        /// device state at creation time.
        /// </summary>
        public ExternalTransmitter(UInt32 id, MVCode targetCode, double targetLower, double targetUpper, 
            ExternalTransmitterType sourceType, double sourceLower, double sourceUpper, ExternalTransmitterCapabilities capabilities)
        {
            this.Id = id;
            this.TargetMVCode = targetCode;
            this.TargetLowerValue = targetLower;
            this.TargetUpperValue = targetUpper;
            this.SourceType = sourceType;
            this.SourceLowerValue = sourceLower;
            this.SourceUpperValue = sourceUpper;
            this.Capabilities = capabilities;
        }
    }
    public class ExternalTransmitterCapabilities
    {
        public IList<ExternalTransmitterSource> Sources
        {
            get;
            private set;
        }

        public IList<ExternalTransmitterTarget> Targets
        {
            get;
            private set;
        }

        public ExternalTransmitterCapabilities(IList<ExternalTransmitterSource> sources, IList<ExternalTransmitterTarget> targets)
        {
            this.Sources = sources;
            this.Targets = targets;
        }
    }

    /// <summary>
    /// The source type and its allowed range are fixed at construction by the protocol code.
    /// </summary>
    public class ExternalTransmitterSource
    {
        //let some values of this class (type etc) only be settable from instantiating code.
        //will wind up in a "protocol-depending-behaviour" then at least, because there can't be a 
        //generic mechanism for deciding random limit values of some certain type. This should be
        //decided by protocol side.

        public ExternalTransmitterType Type
        {
            get;
            private set;
        }
        public Limit<double> Limit
        {
            get;
            private set;
        }

        public ExternalTransmitterSource(ExternalTransmitterType type, double lowerLimit, double upperLimit)
        {
            this.Type = type;
            this.Limit = new Limit<double>(lowerLimit, upperLimit);
        }

        /// <summary>
        /// Value equality on type and limit, so that equal sources compare as equal in lists and
        /// hash sets.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj is ExternalTransmitterSource)
            {
                var est = (ExternalTransmitterSource)obj;
                return est.Type.Equals(this.Type) && est.Limit.Equals(this.Limit);
            }
            return false;
        }

        /// <summary>
        /// Combined from the same fields as Equals so that equal sources hash alike. unchecked lets
        /// the multiplication wrap.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 13;
                hash = (hash * 7) + this.Type.GetHashCode();
                hash = (hash * 7) + this.Limit.GetHashCode();

                return hash;
            }
        }

    }
}
