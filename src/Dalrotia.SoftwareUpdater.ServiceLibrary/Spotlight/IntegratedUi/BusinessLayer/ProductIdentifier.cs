/*
 * Identifies a product by its Id string, with equality and hashing both based on that Id alone, so
 * separately built instances with the same Id act as one dictionary key.
 */
using System;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    [System.Runtime.Serialization.DataContract]
    public class ProductIdentifier
    {
        [System.Runtime.Serialization.DataMember]
        public string Id { get; set; }

        public ProductIdentifier(string id)
        {
            Id = id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Id.Equals(((ProductIdentifier) obj)?.Id);
        }
    }
}
