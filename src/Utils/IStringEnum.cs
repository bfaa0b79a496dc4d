/*
 * Declares only ToString, which every implementing type already inherits from object.
 */
using System.Diagnostics.CodeAnalysis;

namespace FenvaTia.NET.Utils;

[SuppressMessage("ReSharper", "StringLiteralTypo")]
internal interface IStringEnum
{
	string ToString();
}
