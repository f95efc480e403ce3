/*
 * Holds a document type's id, name and list of index fields, and reads or writes them in one fixed
 * order: id, name, field count, then each field. The reading constructor and Write must stay in
 * step, because the request and results files hold these records back to back. Instances print and
 * sort by name.
 */
namespace ElriVex.DocuShare
{
    public class ObjectType : System.IComparable
    {
        public readonly string Id, Name;
        public System.Collections.Generic.List<IndexField> IndexFields;

        public ObjectType(string id = "", string name = "")
        {
            Id = id;
            Name = name;
            IndexFields = new System.Collections.Generic.List<IndexField>();
        }

        public override string ToString()
        {
            return Name;
        }

        public int CompareTo(object obj)
        {
            // Orders by Name through both objects' ToString, so any object whose ToString yields a
            // name can be compared; a null argument throws.
            return ToString().CompareTo(obj.ToString());
        }

        internal void Add(IndexField property)
        {
            IndexFields.Add(item: property);
        }

        internal ObjectType(Common.Deserializer reader)
        {
            Id = reader.ReadString();
            Name = reader.ReadString();
            IndexFields = new System.Collections.Generic.List<IndexField>();
            var count = reader.ReadInt32();
            // Runs exactly count times: a count of 3 goes 2, 1, 0 and stops; a count of zero or
            // below reads no fields.
            while (0 <= --count)
            {
                IndexFields.Add(item: new IndexField(reader: reader));
            }
        }

        internal void Write(Common.Serializer writer)
        {
            writer.Write(value: Id);
            writer.Write(value: Name);
            writer.Write(value: IndexFields.Count);
            foreach (var field in IndexFields)
            {
                field.Write(writer: writer);
            }
        }
    }
}
