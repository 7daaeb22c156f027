/*
 * Abstract base for the model attributes, giving each of them a settable Name.
 */
using System;

namespace ZenteRa.Lib.Model.Attributes
{
    public abstract class BaseAttribute: Attribute
    {
        public virtual string Name { get; set; }
    }
}
