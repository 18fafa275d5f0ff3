/*
 * Represents a hierarchical identifier made of a product enum plus model, sub-model, object and
 * sub-object numbers, and converts it to and from the text form
 * "Product.Model:SubModel.Object.SubObject". The string constructor and GetId are the two
 * directions of that conversion, and ToString routes through GetId. The list helpers and
 * TryParseObjectId build on the string constructor. Equality, hashing and ordering all use the
 * same five fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;

namespace Selvano.WebServices.BaseInterface.Objects
{
// @cond INTERNAL

    [DataContract(Namespace = "http://www.selvano.example/ns/")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Performance is important.")]
    public class ObjectId : IComparable<ObjectId>, IEquatable<ObjectId>
    {
        /// <summary>
        /// Unlike the string-parsing constructor, an unknown product name here throws instead of
        /// being ignored.
        /// </summary>
        public ObjectId(string productId, int modelId, int subModelId, int objectId, int subObjectId)
        {
            ProductId = StrToProductId(productId);
            ModelId = modelId;
            SubModelId = subModelId;
            Id = objectId;
            SubId = subObjectId;
        }

        public ObjectId(ProductId productId, int modelId, int subModelId, int objectId, int subObjectId)
        {
            ProductId = productId;
            ModelId = modelId;
            SubModelId = subModelId;
            Id = objectId;
            SubId = subObjectId;
        }

        /// <summary>
        /// Lenient parser: a null or empty input, a missing segment or an unparsable segment leaves
        /// that field and the fields after it at their defaults rather than throwing.
        /// </summary>
        public ObjectId(string objectId)
        {
            if (string.IsNullOrEmpty(objectId))
                return;

            string[] resultStr = objectId.Split('.');
            ProductId productId;
            // Case-insensitive, so "any" and "Any" give the same product.
            if (Enum.TryParse(resultStr[0], true, out productId))
                ProductId = productId;

            int modelId;
            int subModelId;
            // An empty model segment stops parsing, so "P..5" yields no Id even though a later
            // segment exists.
            if (resultStr.Length <= 1 || string.IsNullOrEmpty(resultStr[1]))
                return;

            // The model segment may carry a sub-model after a colon, e.g. "3:2" gives ModelId 3
            // and SubModelId 2.
            string[] modelStr = resultStr[1].Split(':');
            if (int.TryParse(modelStr[0], out modelId))
                ModelId = modelId;
            if (modelStr.Length > 1 && int.TryParse(modelStr[1], out subModelId))
                SubModelId = subModelId;

            if (resultStr.Length <= 2)
                return;

            int objectId2;
            if (int.TryParse(resultStr[2], out objectId2))
                Id = objectId2;

            if (resultStr.Length <= 3)
                return;

            int subObjectId;
            if (int.TryParse(resultStr[3], out subObjectId))
                SubId = subObjectId;
        }

        [DataMember]
        public ProductId ProductId { get; set; }

        [DataMember]
        public int ModelId { get; set; }

        [DataMember]
        public int SubModelId { get; set; }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int SubId { get; set; }

        /// <summary>
        /// Trailing zero parts are omitted, so the output parses back to the same values: GetId(p,
        /// 3, 0, 7, 0) gives "p.3.7", GetId(p, 0, 2) gives "p.0:2", and GetId(p) gives just "p".
        /// </summary>
        public static string GetId(ProductId productId, int modelId = 0, int subModelId = 0, int objectId = 0, int subObjectId = 0)
        {
            string str = productId.ToString();
            if (modelId != 0 || subModelId != 0 || objectId != 0 || subObjectId != 0)
            {
                str = str + "." + modelId;
                if (subModelId != 0)
                    str = str + ":" + subModelId;
                if (objectId != 0 || subObjectId != 0)
                {
                    str = str + "." + objectId;
                    if (subObjectId != 0)
                        str = str + "." + subObjectId;
                }
            }
            return str;
        }

        /// <summary>
        /// Splits a comma-separated list and trims each entry; Select is deferred, so trimming
        /// happens only when the result is enumerated.
        /// </summary>
        public static IEnumerable<string> ObjectIdListStringToStringCollection(string objectIds)
        {
            return objectIds.Split(',').Select(typeId => typeId.Trim());
        }

        public static IEnumerable<ObjectId> ObjectIdListStringToObjectIdCollection(string objectIds)
        {
            // Each entry goes through the lenient string constructor, so malformed entries become
            // partly defaulted ids rather than errors.
            return objectIds.Split(',').Select(typeId => new ObjectId(typeId.Trim()));
        }

        /// <summary>
        /// ProductId.Any and zero act as wildcards for the filter arguments. The out value is set
        /// even when the method returns false, and it is 0 when the string has no object segment.
        /// </summary>
        public static bool TryParseObjectId(string objectIdStr, out int objectId,
                                            ProductId productId = ProductId.Any, int modelId = 0, int subModelId = 0)
        {
            var myObjectId = new ObjectId(objectIdStr);
            objectId = myObjectId.Id;
            return (productId == ProductId.Any || productId == myObjectId.ProductId) &&
                   (modelId == 0 || modelId == myObjectId.ModelId) &&
                   (subModelId == 0 || subModelId == myObjectId.SubModelId);
        }

        public static bool operator ==(ObjectId left, ObjectId right)
        {
            // Resolves to the static object.Equals, which handles null operands before calling the
            // virtual Equals, so comparing against null does not throw.
            return Equals(left, right);
        }

        public static bool operator !=(ObjectId left, ObjectId right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Orders by product, then model, sub-model, object and sub-object, the same order the
        /// fields appear in the text form.
        /// </summary>
        public int CompareTo(ObjectId other)
        {
            int tmp = ProductId.CompareTo(other.ProductId);
            if (tmp != 0)
                return tmp;

            tmp = ModelId.CompareTo(other.ModelId);
            if (tmp != 0)
                return tmp;

            tmp = SubModelId.CompareTo(other.SubModelId);
            if (tmp != 0)
                return tmp;

            tmp = Id.CompareTo(other.Id);
            if (tmp != 0)
                return tmp;

            return SubId.CompareTo(other.SubId);
        }

        public bool Equals(ObjectId other)
        {
            // Casting to object avoids the overloaded == operator, which would call back into
            // Equals.
            if ((object) other == null)
                return false;

            // ReSharper disable once PossibleUnintendedReferenceComparison
            if ((object) this == (object) other)
                return true;

            return Equals(other.ProductId, ProductId) && other.ModelId == ModelId && other.SubModelId == SubModelId &&
                   other.Id == Id && other.SubId == SubId;
        }

        public override bool Equals(object other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // An exact type check, so an instance of a derived type never equals an ObjectId.
            if (other.GetType() != typeof (ObjectId))
                return false;

            return Equals((ObjectId) other);
        }

        public override int GetHashCode()
        {
            // Multiplication may overflow; unchecked lets it wrap instead of throwing, and the
            // hash uses the same five fields as Equals.
            unchecked
            {
                int hashCode = ProductId.GetHashCode();
                hashCode = (hashCode*397) ^ ModelId;
                hashCode = (hashCode*397) ^ SubModelId;
                hashCode = (hashCode*397) ^ Id;
                hashCode = (hashCode*397) ^ SubId;
                return hashCode;
            }
        }

        public override string ToString()
        {
            return GetId(ProductId, ModelId, SubModelId, Id, SubId);
        }

        private static ProductId StrToProductId(string productIdStr)
        {
            return (ProductId) Enum.Parse(typeof (ProductId), productIdStr, true);
        }
    }

    // @endcond INTERNAL
}
