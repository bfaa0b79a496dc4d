// Stand-in for the StrEnum package (StrEnum.StringEnum<T>), which no registry here serves:
// a class whose members are fixed string values defined with Define.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace StrEnum
{
    public abstract class StringEnum<TEnum> where TEnum : StringEnum<TEnum>, new()
    {
        private static readonly List<TEnum> members = new();

        private string value = string.Empty;

        protected static TEnum Define(string value)
        {
            TEnum member = new() { value = value };
            members.Add(member);
            return member;
        }

        /// <summary>
        /// The defined member with this value, or null.
        /// </summary>
        internal static TEnum? Find(string value)
        {
            // The members are defined by the static fields of TEnum, so those run first.
            RuntimeHelpers.RunClassConstructor(typeof(TEnum).TypeHandle);
            return members.Find(m => m.value == value);
        }

        public override string ToString() => value;
    }
}
