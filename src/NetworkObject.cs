/*
 * Fills an object's alias-tagged fields from a dictionary of key/value data. It recurses into
 * nested NetworkObject fields, hands list data to IFieldList fields and passes values to Field
 * wrappers. Keys are mapped to members through NetworkObjectMetaData, which builds and caches the
 * alias-to-member map per type. Each update is wrapped in BeginUpdate and EndUpdate on the
 * callback context, with an updated callback fired just before EndUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Bellanor
{
    public abstract class NetworkObject : ICallbackObject
    {
        private CallbackContext _callbackContext;

        public NetworkObject()
        {
            // Each instance owns its own callback context and passes itself in.
            _callbackContext = new CallbackContext(this);
        }

        public CallbackContext callbackContext { get { return _callbackContext; } }

        public void UpdateFrom(Dictionary<string, object> src)
        {
            // Opens the update before any field changes. Fire and EndUpdate follow the loop, so
            // they are reached only if no exception escapes it.
            callbackContext.BeginUpdate();
            // Subclasses need the NetworkObjectMetaData attribute; without it, metaData is null
            // here.
            var metaData = GetMetaData();
            
            var memberInfos = metaData.memberInfos;
            foreach (KeyValuePair<string, object> kvp in src)
            {
                MemberInfo memberInfo;
                // Keys that no field is aliased to are ignored.
                if (!memberInfos.TryGetValue(kvp.Key, out memberInfo))
                {
                    continue;
                }

                // Using C#'s reflection, assign the field from its name string which get converted into the actual object type
                // This relies on the definitions in the network protocol matching the C# class's fields

                FieldInfo fieldInfo = GetType().GetField(memberInfo.Name);
                // The current value is read first so existing nested objects and lists are updated
                // in place rather than replaced.
                object obj = fieldInfo.GetValue(this);
                bool objIsNull = obj == null;

                if (GetType() == typeof(Trade)) 
                    Debug.WriteLine("{0}", "1");
                

                if (typeof(NetworkObject).IsAssignableFrom(fieldInfo.FieldType))
                {
                    if (objIsNull)
                    {
                        // A missing nested object is created here but stored in the field only
                        // after it has been filled below.
                        obj = Reflection.CreateInstance(fieldInfo.FieldType);
                    }

                    // A value that is neither null nor a dictionary replaces the field outright. A
                    // null value leaves the nested object as it is.
                    if (kvp.Value != null && !(kvp.Value is Dictionary<string, object>))
                    { // probably value wasn't sent from a server or was sent to null
                        // assign value from a local options.json
                        fieldInfo.SetValue(this, kvp.Value);
                    }
                    else
                    {
                        // A null value leaves an existing nested object unchanged. If the field
                        // was null, it still receives a fresh, empty instance.
                        if (kvp.Value != null) (obj as NetworkObject).UpdateFrom(kvp.Value as Dictionary<string, object>);

                        if (objIsNull)
                        {
                            fieldInfo.SetValue(this, obj);
                        }
                    }
                }
                else if (typeof(IFieldList).IsAssignableFrom(fieldInfo.FieldType))
                {
                    // IFieldList fields must already hold an instance; this branch never creates
                    // one.
                    Debug.Assert(
                        !objIsNull, 
                        "Field should never be assigned to null: {0}.{1}", 
                        fieldInfo.DeclaringType.Name, 
                        fieldInfo.Name
                    );

                    // A list, or a dictionary's values in enumeration order, updates the existing
                    // list in place. Any other value replaces the field.
                    if (kvp.Value is List<object>)
                    {
                        (obj as IFieldList).UpdateFrom(
                            kvp.Value as List<object>
                        );
                    }
                    else if (kvp.Value is Dictionary<string, object>)
                    {
                        (obj as IFieldList).UpdateFrom((kvp.Value as Dictionary<string, object>).Values.ToList());
                    }
                    else 
                    {
                        // assign default values from local options.json file
                        fieldInfo.SetValue(this, kvp.Value);
                    }

                }
                else if (typeof(Field).IsAssignableFrom(fieldInfo.FieldType))
                {
                    Debug.Assert(
                        !objIsNull, 
                        "Field should never be assigned to null: {0}.{1}", 
                        fieldInfo.DeclaringType.Name,
                        fieldInfo.Name
                    );

                    // Field wrappers refuse values by returning false from TrySetValue. The
                    // refusal is logged as a warning and the update carries on.
                    if (!(obj as Field).TrySetValue(
                        kvp.Value
                    ))
                    {
                        Debug.Warning(
                            "Cannot assign object of type {0} to {1} for member {2}.{3}",
                            fieldInfo.FieldType.ToString(),
                            kvp.Value == null
                                ? "null"
                                : kvp.Value,
                            fieldInfo.DeclaringType.Name,
                            fieldInfo.Name);
                    }
                }
                else
                {
                    // FieldInfo.SetValue throws ArgumentException on a type mismatch, such as a
                    // boxed long into an int field. The key is then logged and skipped.
                    try
                    {
                        fieldInfo.SetValue(this, kvp.Value);
                    }
                    catch (ArgumentException)
                    {
                        Debug.Warning(
                            "Cannot assign object of type {0} to {1} for member {2}.{3}",
                            fieldInfo.FieldType.Name,
                            kvp.Value,
                            fieldInfo.DeclaringType.Name,
                            fieldInfo.Name);
                    }
                }
            }

            // Fires once per call, even when no key matched a field.
            callbackContext.Fire(new CallbackUpdatedFromArg(null));
            callbackContext.EndUpdate();
        }

        

        public NetworkObjectMetaData GetMetaData()
        {
            return NetworkObjectMetaData.GetData(GetType());
        }
    }
}
