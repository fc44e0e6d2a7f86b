/*
 * Declares three properties an element exposes: Instance, SpName and Order.
 */
using System;

namespace ScriptApplier.MapConfig.Interface
{
    public interface IDictionaryElement
    {
        String Instance { get; set; }
        String SpName { get; set; }
        Int32 Order { get; set; }
    }
}
