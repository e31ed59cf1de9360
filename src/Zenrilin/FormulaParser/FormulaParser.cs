/*
 * Defines what a formula parser relies on: IResolver looks up functions by name and argument
 * types, member functions on a type, and identifiers' members, types, values and case-sensitive
 * names; three delegates check a function's argument nodes, infer its return type and render it as
 * a string. Two internal enums name relational operators and token kinds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace FormulaParser
{
    public interface IResolver
    {
        /// <summary>
        /// The return is nullable, unlike ResolveMemberFunction's, so callers must handle a name
        /// that does not resolve.
        /// </summary>
        MethodInfo? ResolveFunction(string functionName, Type[] argTypes);
        MethodInfo ResolveMemberFunction(Type declaringType, string functionName, Type[] argTypes);
        MemberInfo? ResolveIdentifier(string identifier);
        object? GetMemberValue(object obj, string identifier);
        Type? GetMemberType(Type type, string identifier);
        Type? GetIdentifierType(string identifier);
        object? GetIdentifierValue(string identifier);
        string? GetCaseSensitiveName(string identifier);
    }

    public delegate void ArgumentVerifier(List<Node> arguments);
    public delegate Type ReturnTypeInferer(IResolver resolver, List<Node> arguments);
    public delegate string Inliner(List<Node> arguments, IResolver resolver);

    internal enum RelationalOperator
    {
        Equals,
        GreaterThan,
        LessThan,
        GreaterThanEquals,
        LessThanEquals,
        NotEquals
    }

    internal enum TokenType
    {
        Integer,
        Double,
        String,
        Boolean,
        Null,
        Plus,
        Minus,
        Multiply,
        Divide,
        IntegerDivide,
        Mod,
        Comma,
        Dot,
        OpenParen,
        CloseParen,
        Identifier,
        RelationalOperator,
        Not,
        And,
        Or,
        Concatenate,
        Eof
    }
}
