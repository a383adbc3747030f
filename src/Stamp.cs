/*
 * Wraps a data value with a creation time, an integer mark and a sequence number. It gives value
 * equality over all four fields with a matching hash code.
 */
using System;

namespace Norvilin.Robobase
{
    [Serializable]
    public class Stamp<T> : IStamp<Stamp<T>>
    {
        public long BornTime;
        public T    Data;
        public int  Mark;
        public long SeqId;

        public void SetBornTime()
        {
            BornTime = Time.GetTimeInMilliSeconds();
        }

        public void AddSeqId()
        {
            // Starts at 0 and rises by one per call.
            SeqId++;
        }
        
        public override int GetHashCode()
        {
            unchecked //Allow arithmetic overflow, numbers will just “wrap around”
            {
                // Combines the four fields by multiply-add with 17 and 23; a null Data contributes
                // 0. All fields are public and mutable, so changing one after using the stamp as a
                // dictionary key or set member changes its hash.
                var hashtemp = 17;
                hashtemp = hashtemp * 23 + this.BornTime.GetHashCode();
                hashtemp = hashtemp * 23 + (this.Data?.GetHashCode() ?? 0);
                hashtemp = hashtemp * 23 + this.Mark.GetHashCode();
                hashtemp = hashtemp * 23 + this.SeqId.GetHashCode();

                return hashtemp;
            }
        }

        public override bool Equals(object obj)
        {
            // Rejects null and stamps of another type argument. Data goes through object.Equals,
            // so two null Data values match.
            if (!(obj is Stamp<T>))
            {
                return false;
            }

            Stamp<T> other = (Stamp<T>) obj;
            if (this.Mark != other.Mark)
            {
                return false;
            }

            if (!Equals(this.Data, other.Data))
            {
                return false;
            }

            if (this.BornTime!=other.BornTime)
            {
                return false;
            }

            if (this.SeqId!=other.SeqId)
            {
                return false;
            }
            
            return true;
        }
    }
}
