/*
 * Inserts one conversion instruction right after a rewritten call, converting to the numeric type
 * the original call returned, so the code after the call still sees the type it was compiled for.
 */
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Collections.Generic;

namespace AssemblyUpdater.Steps
{
	/// <summary>
	/// Converts the numeric result of a replacement call to the numeric type that the original call
	/// returned, which is the type the caller expects.
	/// </summary>
	public static class ImplicitNumericConversionUpdater
	{
		/// <summary>
		/// Maps each numeric type's full name to the IL instruction that converts the value on the
		/// stack into that type; a type not listed here never gets a conversion.
		/// </summary>
		static readonly Dictionary<string, OpCode> conversions = new Dictionary<string, OpCode>
		{
			{ "System.SByte", OpCodes.Conv_I1 }, { "System.Byte", OpCodes.Conv_U1 },
			{ "System.Int16", OpCodes.Conv_I2 }, { "System.UInt16", OpCodes.Conv_U2 },
			{ "System.Int32", OpCodes.Conv_I4 }, { "System.UInt32", OpCodes.Conv_U4 },
			{ "System.Int64", OpCodes.Conv_I8 }, { "System.UInt64", OpCodes.Conv_U8 },
			{ "System.Single", OpCodes.Conv_R4 }, { "System.Double", OpCodes.Conv_R8 }
		};

		public static void InjectConversionsIfRequired(UpdateContext updateContext, MethodBody caller, MemberReferenceReplacementConfig replacement, Instruction inst, MethodReference originalMethod, string targetTypeName)
		{
			OpCode conversion;
			var expectedTypeName = originalMethod.ReturnType.FullName;
			// Example: Count() returns System.Int32 and Measure() returns System.Single, so
			// conv.i4 goes after the call and 2.5 becomes 2. Reset() returns System.Void, which is
			// not in the table, so a call replaced by Clear() gets nothing.
			if (expectedTypeName != targetTypeName && conversions.ContainsKey(targetTypeName) && conversions.TryGetValue(expectedTypeName, out conversion))
				caller.GetILProcessor().InsertAfter(inst, Instruction.Create(conversion));
		}
	}
}
