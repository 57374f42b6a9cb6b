using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{
    /// <summary>
    /// A set of views shown together. Each public View field of a subclass is one view, loaded by
    /// ViewManager from the prefab named after the field's type; _viewFields maps field names to
    /// those fields, so a view carries over to a next layout that has a field of the same name.
    /// </summary>
    public class ViewLayout
    {
        internal readonly Dictionary<string, FieldInfo> _viewFields = new Dictionary<string, FieldInfo>();

        public ViewLayout()
        {
            foreach (var field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (typeof(View).IsAssignableFrom(field.FieldType))
                {
                    _viewFields.Add(field.Name, field);
                }
            }
        }

        /// <summary>
        /// Drops the layout's references to its views once ViewManager has taken them away.
        /// </summary>
        public void Dispose()
        {
            foreach (var field in _viewFields.Values)
            {
                field.SetValue(this, null);
            }
        }
    }
}
