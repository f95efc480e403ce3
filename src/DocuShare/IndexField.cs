/*
 * Describes one property of a document type, built from the server schema, from a bare id for
 * fixed lists, or read back from a serialized stream. Write always emits format version 2, while
 * the reading constructor accepts version 1, which lacks length and limits, as well as version 2.
 */
using System;
using System.Collections.Generic;
using ElriVex.Common;

namespace ElriVex.DocuShare
{
  public class IndexField
  {
    /// <summary>
    /// Write emits this first, and the reading constructor switches on it.
    /// </summary>
    const int Version = 2;
    /// <summary>
    /// Values start at 1 because LoadTypes maps a type name's list index plus one onto them; Write
    /// stores the numeric value, so reordering changes how saved data reads back.
    /// </summary>
    public enum PropertyType  { String=1, Text, URL, Boolean, Integer, Float, Menu, Date, Email }

    public readonly string Id;
    public readonly string Label;
    public readonly bool Custom;
    public readonly PropertyType PropType;
    public readonly bool Required;
    public readonly bool MultiValued;
    public readonly int Length;
    public readonly int Minimum;
    public readonly int Maximum;
    public readonly List<string> MenuOptions;

    /// <summary>
    /// Label equals id and the field is not custom, so UploadFile never writes it as a custom
    /// property.
    /// </summary>
    public IndexField(string id) : 
      this(id, id, false, IndexField.PropertyType.String, false, false, 0, 0, 0, new List<string>())
    { }

    public IndexField(string id, string[] menuOptions) :
      this(id, id, false, IndexField.PropertyType.Menu, false, false, 0, 0, 0, new List<string>(menuOptions))
    { }

    public IndexField(string id, string label, bool custom, PropertyType propType, bool required, bool multiValued, int length, int minimum, int maximum, List<string> menuOptions)
    {
      Id = id;
      Label = label;
      Custom = custom;
      PropType = propType;
      Required = required;
      MultiValued = multiValued;
      Length = length;
      Minimum = minimum;
      Maximum = maximum;
      MenuOptions = menuOptions;
    }

    /// <summary>
    /// Constructor for the class taking a deserializer containing the information
    /// </summary>
    /// <param name="reader">The deserializer containing the information</param>
    public IndexField(Deserializer reader)
    {
      // Common fields come first in both versions, and only the tail differs. An unknown version
      // leaves Length, Minimum and Maximum at 0 and the menu empty, without reading the rest of
      // its data.
      int version = reader.ReadInt32();
      Id = reader.ReadString();
      Label = reader.ReadString();
      Custom = reader.ReadBoolean();
      PropType = (PropertyType)reader.ReadInt32();
      Required = reader.ReadBoolean();
      MultiValued = reader.ReadBoolean();
      MenuOptions = new List<string>();
      switch(version)
      { 
        // Version 1 has no length or limits, so they stay 0, which UploadFile treats as unlimited.
        case 1:
        {
          int count = reader.ReadInt32();
          // Pre-decrement reads exactly count strings; a count of 0 or less reads none.
          while(0 <= --count)
            MenuOptions.Add(reader.ReadString());
          break;
        }
        case 2:
        {
          Length = reader.ReadInt32();
          Minimum = reader.ReadInt32();
          Maximum = reader.ReadInt32();
          int count = reader.ReadInt32();
          while(0 <= --count)
            MenuOptions.Add(reader.ReadString());
          break;
        }
      }
    }

    // ---------------------------------------------------------------------
    public void Write(Serializer writer)
    {
      // The order must match the version 2 branch of the reading constructor field by field.
      writer.Write(Version);
      writer.Write(Id);
      writer.Write(Label);
      writer.Write(Custom);
      writer.Write((int)PropType);
      writer.Write(Required);
      writer.Write(MultiValued);
      writer.Write(Length);
      writer.Write(Minimum);
      writer.Write(Maximum);
      writer.Write(MenuOptions.Count);
      foreach(var item in MenuOptions)
        writer.Write(item);
  }

    // ---------------------------------------------------------------------
    public override string ToString()
    {
      return Label;
    }
  }
}
