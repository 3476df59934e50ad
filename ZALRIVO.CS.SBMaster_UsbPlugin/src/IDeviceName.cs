using System;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    /// <summary>
    /// Represents the Device Path.
    /// </summary>
    public abstract class IDeviceName : IComparable
    {
        /// <summary>
        /// The name of the Device.
        /// </summary>
        public abstract String Name
        {
            get;
        }

        /// <summary>
        /// Compares this Device to another object.
        /// </summary>
        /// <param name="o">The object this Device should be compared to.</param>
        /// <returns>Returns zero, if the object is equal to this Device.
        /// Returns less than zero, if this Device is less than the object or if the object is null.
        /// Returns greater  than zero, if this Device is greater than the object.</returns>
        public abstract int CompareTo(Object o);

        /// <summary>
        /// Calculates the hash code for this Device.
        /// </summary>
        /// <returns>Returns the hash code for this object.</returns>
        public override int GetHashCode()
        {
            return this.Name.GetHashCode();
        }
    }
}
