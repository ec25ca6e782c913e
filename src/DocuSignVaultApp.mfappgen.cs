/*
 * Builds M-Files SearchCondition objects for vault searches, and each call returns a new
 * condition. Each public builder creates a SearchConditionClass, sets a comparison type and an
 * expression (a status value, a property, a file value or an object-ID segment), then sets the
 * typed value to compare against. Most property builders go through the private generic
 * SetSearchCondition, which always uses equality with no parent-child behavior. The
 * text-not-equal, multiline-text and file-extension builders set their own comparison instead.
 * GetSearchCondition chooses one of these builders from an existing PropertyValue's data type, so
 * a property value read from an object becomes a condition that matches that value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace DocuSignVaultApp
{
public class SearchConditionsUtility
{
    /// <summary>
    /// Dispatches on the value's declared data type and passes its PropertyDef ID and value to the
    /// matching builder. For any data type not listed, it returns the blank condition created
    /// first, with no comparison or expression set. The unboxing casts to DateTime, bool, double
    /// and int throw if Value is null or holds a different type.
    /// </summary>
    public static SearchCondition GetSearchCondition(PropertyValue pv)
    {
        SearchCondition sc = new SearchConditionClass();
        switch (pv.TypedValue.DataType)
        {
            case MFDataType.MFDatatypeText:
                sc = TextProperty(pv.PropertyDef, (string)pv.TypedValue.Value);
                break;
            case MFDataType.MFDatatypeMultiLineText:
                sc = MultilineTextProperty(pv.PropertyDef, (string)pv.TypedValue.Value);
                break;
            case MFDataType.MFDatatypeDate:
                sc = DateProperty(pv.PropertyDef, (DateTime)pv.TypedValue.Value);
                break;
            case MFDataType.MFDatatypeLookup:
                // Only the Item ID of the single lookup is used, so the condition compares the
                // property against that ID alone.
                sc = LookupID(pv.PropertyDef, pv.TypedValue.GetValueAsLookup().Item);
                break;
            case MFDataType.MFDatatypeMultiSelectLookup:
                // Collects the ID of each selected item: lookups for items 3 and 7 give the list
                // [3, 7] and a multi-select condition on the same property.
                MFilesAPI.Lookups lookups = pv.TypedValue.GetValueAsLookups();
                List<int> ids = new List<int>();
                foreach (MFilesAPI.Lookup l in lookups)
                {
                    ids.Add(l.Item);
                }
                sc = LookupIDs(pv.PropertyDef, ids);
                break;
            case MFDataType.MFDatatypeBoolean:
                sc = BooleanProperty(pv.PropertyDef, (bool)pv.TypedValue.Value);
                break;
            case MFDataType.MFDatatypeFloating:
                sc = FloatingProperty(pv.PropertyDef, (double)pv.TypedValue.Value);
                break;
            case MFDataType.MFDatatypeInteger:
                sc = IntegerProperty(pv.PropertyDef, (int)pv.TypedValue.Value);
                break;
            case MFDataType.MFDatatypeTime:
                sc = TimeProperty(pv.PropertyDef, (DateTime)pv.TypedValue.Value);
                break;
            case MFDataType.MFDatatypeTimestamp:
                sc = TimeStampProperty(pv.PropertyDef, (DateTime)pv.TypedValue.Value);
                break;
        }
        return sc;
    }

    /// <summary>
    /// Compares the Deleted status flag to false, so adding this to a search leaves out objects
    /// marked deleted. A new instance is built on every access, so a caller can change it without
    /// affecting later callers.
    /// </summary>
    public static SearchCondition NotDeleted
    {
        get
        {
            SearchCondition sc = new SearchConditionClass();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
            return sc;
        }
    }

    /// <summary>
    /// Matches objects whose built-in single-file property is true.
    /// </summary>
    public static SearchCondition SingleFile
    {
        get
        {
            SearchCondition sc = new SearchConditionClass();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetPropertyValueExpression((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefIsSingleFile, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, true);
            return sc;
        }
    }

    /// <summary>
    /// The object type status is compared as a lookup value holding the type's ID.
    /// </summary>
    public static SearchCondition ObjectTypeID(int objTypeID)
    {
        SearchCondition sc = new SearchConditionClass();
        sc.ConditionType = MFConditionType.MFConditionTypeEqual;
        sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID, null);
        sc.TypedValue.SetValue(MFDataType.MFDatatypeLookup, objTypeID);
        return sc;
    }

    /// <summary>
    /// Same as ObjectTypeID, but the array of type IDs is set as a multi-select lookup value.
    /// </summary>
    public static SearchCondition ObjectTypeIDs(int[] objTypeIDs)
    {
        SearchCondition sc = new SearchConditionClass();
        sc.ConditionType = MFConditionType.MFConditionTypeEqual;
        sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID, null);
        sc.TypedValue.SetValue(MFDataType.MFDatatypeMultiSelectLookup, objTypeIDs);
        return sc;
    }

    /// <summary>
    /// Shortcuts that pass the built-in document and assignment object type IDs to ObjectTypeID.
    /// </summary>
    public static SearchCondition Documents { get { return ObjectTypeID((int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument); } }
    public static SearchCondition Assignments { get { return ObjectTypeID((int)MFBuiltInObjectType.MFBuiltInObjectTypeAssignment); } }

    /// <summary>
    /// Exact integer match on the object ID status value.
    /// </summary>
    public static SearchCondition ObjectID(int objID)
    {
        SearchCondition sc = new SearchConditionClass();
        sc.ConditionType = MFConditionType.MFConditionTypeEqual;
        sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectID, null);
        sc.TypedValue.SetValue(MFDataType.MFDatatypeInteger, objID);
        return sc;
    }

    /// <summary>
    /// Uses greater-than-or-equal, so MinObjectID(500) matches objects with ID 500 and every higher
    /// ID.
    /// </summary>
    public static SearchCondition MinObjectID(int objID)
    {
        SearchCondition sc = new SearchConditionClass();
        sc.ConditionType = MFConditionType.MFConditionTypeGreaterThanOrEqual;
        sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectID, null);
        sc.TypedValue.SetValue(MFDataType.MFDatatypeInteger, objID);
        return sc;
    }

    /// <summary>
    /// The range sets the segment size for the expression, and the segment value picks the block by
    /// index. With range 1000 and segment 2, for example, objects with IDs 2000 to 2999 match.
    /// </summary>
    public static SearchCondition ObjectIDSegment(int segment, int range)
    {
        SearchCondition sc = new SearchConditionClass();
        sc.ConditionType = MFConditionType.MFConditionTypeEqual;
        sc.Expression.SetObjectIDSegmentExpression(range);
        sc.TypedValue.SetValue(MFDataType.MFDatatypeInteger, segment);
        return sc;
    }

    /// <summary>
    /// Equality on the display ID status, compared as text.
    /// </summary>
    public static SearchCondition DisplayID(string displayID)
    {
        SearchCondition sc = new SearchConditionClass();
        sc.ConditionType = MFConditionType.MFConditionTypeEqual;
        sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDisplayID, null);
        sc.TypedValue.SetValue(MFDataType.MFDatatypeText, displayID);
        return sc;
    }

    /// <summary>
    /// Shared body for the equality-based property builders. The generic T lets SetValue receive an
    /// int, a string, a bool, a double, a DateTime or an int array unchanged. The in parameters are
    /// passed by read-only reference.
    /// </summary>
    private static SearchCondition SetSearchCondition<T>( in int propDefID, in MFDataType type, in T value)
    {
        SearchCondition sc = new SearchConditionClass();
        sc.ConditionType = MFConditionType.MFConditionTypeEqual;
        sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
        sc.TypedValue.SetValue(type, value);
        return sc;
    }

    public static SearchCondition LookupIDs(int propDefID, List<int> lookupIDs)
    {
        MFDataType type = MFDataType.MFDatatypeMultiSelectLookup;
        // The list is copied into an array for the multi-select value. An empty list gives an
        // empty array, and a null list makes ToArray throw.
        int[] value = lookupIDs.ToArray<int>();
        return SetSearchCondition( in propDefID, in type, in value);
    }

    public static SearchCondition LookupID(int propDefID, int lookupID)
    {
        MFDataType type = MFDataType.MFDatatypeLookup;
        return SetSearchCondition( in propDefID, in type, in lookupID);
    }

    public static SearchCondition TextProperty(int propDefID, string value)
    {
        MFDataType type = MFDataType.MFDatatypeText;
        return SetSearchCondition( in propDefID, in type, in value);
    }

    /// <summary>
    /// Same as TextProperty except that it uses not-equal, so it matches objects whose text differs
    /// from value.
    /// </summary>
    public static SearchCondition TextPropertyNotEqual(int propDefID, string value)
    {
        SearchCondition sc = new SearchConditionClass();
        sc.ConditionType = MFConditionType.MFConditionTypeNotEqual;
        sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
        sc.TypedValue.SetValue(MFDataType.MFDatatypeText, value);
        return sc;
    }

    /// <summary>
    /// Uses a contains comparison rather than equality, so any multiline text that includes value
    /// matches. GetSearchCondition therefore matches multiline properties by substring.
    /// </summary>
    public static SearchCondition MultilineTextProperty(int propDefID, string value)
    {
        SearchCondition sc = new SearchConditionClass();
        sc.ConditionType = MFConditionType.MFConditionTypeContains;
        sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
        sc.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, value);
        return sc;
    }

    /// <summary>
    /// These builders omit the in modifier at the call site, which C# allows for in parameters.
    /// Behavior is the same as the builders above.
    /// </summary>
    public static SearchCondition IntegerProperty(int propDefID, int value)
    {
        MFDataType type = MFDataType.MFDatatypeInteger;
        return SetSearchCondition( propDefID, type, value);
    }

    public static SearchCondition BooleanProperty(int propDefID, bool value)
    {
        MFDataType type = MFDataType.MFDatatypeBoolean;
        return SetSearchCondition( propDefID, type, value);
    }

    public static SearchCondition FloatingProperty(int propDefID, double value)
    {
        MFDataType type = MFDataType.MFDatatypeFloating;
        return SetSearchCondition( propDefID, type, value);
    }

    public static SearchCondition DateProperty(int propDefID, DateTime value)
    {
        MFDataType type = MFDataType.MFDatatypeDate;
        return SetSearchCondition( propDefID, type, value);
    }

    public static SearchCondition TimeProperty(int propDefID, DateTime value)
    {
        MFDataType type = MFDataType.MFDatatypeTime;
        return SetSearchCondition( propDefID, type, value);
    }

    public static SearchCondition TimeStampProperty(int propDefID, DateTime value)
    {
        MFDataType type = MFDataType.MFDatatypeTimestamp;
        return SetSearchCondition( propDefID, type, value);
    }

    /// <summary>
    /// Matches on the file extension with a wildcard pattern rather than an exact comparison.
    /// </summary>
    public static SearchCondition FileExtension(string fileExtension)
    {
        SearchCondition sc = new SearchConditionClass();
        sc.ConditionType = MFConditionType.MFConditionTypeMatchesWildcardPattern;
        sc.Expression.SetFileValueExpression(MFFileValueType.MFFileValueTypeFileExtension);
        // The caller passes the extension without a leading dot: "pdf" becomes "*.pdf", while
        // ".pdf" would become "*..pdf".
        sc.TypedValue.SetValue(MFDataType.MFDatatypeText, "*." + fileExtension);
        return sc;
    }
}

}
