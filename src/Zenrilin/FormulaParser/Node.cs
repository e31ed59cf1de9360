using System;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;

namespace FormulaParser
{
    /// <summary>
    /// All nodes for AST tree inherit from here
    /// </summary>
    public abstract class Node
    {
        /// <summary>
        /// Stores the source index of this node
        /// so that source annotated error messages can be given
        /// </summary>
        private int sourceIndex = -1;

        /// <summary>
        /// Constructor
        /// </summary>
        public Node(int sourceIndex)
        {
            // The index is set once here. Every ParserException a node raises carries it, so
            // messages point at this node's position in the formula.
            this.sourceIndex = sourceIndex;
        }

        public int SourceIndex
        {
            get
            {
                // The value is -1 only if a caller passes -1; otherwise it is whatever position
                // the parser supplied.
                return sourceIndex;
            }
        }

        /// <summary>
        /// The node must be able to be validated 
        /// first so that errors are detected before execution
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public abstract void Validate(IResolver resolver);

        /// <summary>
        /// Computed nodes must determine their result type at parse time
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        /// <returns>The type</returns>
        public abstract Type GetResultType(IResolver resolver);

        /// <summary>
        /// Nodes which in normal execution will cause
        /// errors must also be able to be validated 
        /// first so that errors are detected before execution
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        /// <returns>The value</returns>
        public abstract object Execute(IResolver resolver);

        /// <summary>
        /// Nodes must be able to produce JavaScript
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public abstract string ToJavaScript(IResolver resolver);

        /// <summary>
        /// Convert tree nodes to string
        /// </summary>
        /// <returns>The JavaScript representation</returns>
        public override string ToString()
        {
            // A null resolver is passed here, so every ToJavaScript override must produce its text
            // without dereferencing the resolver. The operator nodes below only forward it to
            // their children, and ConstantNode never touches it.
            return ToJavaScript(null);
        }
    }

    /// <summary>
    /// Implements the OR operator
    /// </summary>
    internal class OrNode : Node
    {
        // Left and right sub-trees
        private Node left;
        private Node right;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="left">Left sub-expression</param>
        /// <param name="right">Right sub-expression</param>
        /// <param name="sourceIndex">The source index for error reporting</param>
        public OrNode(Node left, Node right, int sourceIndex)
            : base(sourceIndex)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Convert the tree nodes to JavaScript
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        /// <returns>The JavaScript representation</returns>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            // The parentheses keep each child's operators grouped as written, whatever the
            // JavaScript precedence of ||.
            sb.Append("(").Append(left.ToJavaScript(resolver)).Append(")");
            sb.Append(" || ");
            sb.Append("(").Append(right.ToJavaScript(resolver)).Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Validates the sub-tree
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure left type is bool
            if (left.GetResultType(resolver) != typeof(bool))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            // make sure right type is bool
            if (right.GetResultType(resolver) != typeof(bool))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            // Operand types are checked before either child is validated. GetResultType on a child
            // must therefore work on a sub-tree that has not been validated yet. A mismatch is
            // reported at this operator's SourceIndex, not at the operand's.
            left.Validate(resolver);
            right.Validate(resolver);
        }

        /// <summary>
        /// Gets the resulting type of this tree sub branch
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // The result is reported without looking at the operands; Validate is what enforces
            // that both operands are bool.
            return typeof(bool);
        }

        /// <summary>
        /// Runs the program by executing nodes in the tree
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        /// <returns>The execution result</returns>
        public override object Execute(IResolver resolver)
        {
            // This short-circuits like the emitted JavaScript ||: when the left side is true, the
            // right side is never executed. The casts throw InvalidCastException if a child yields
            // null or a non-bool value, which Validate excludes by type.
            if ((bool)left.Execute(resolver))
            {
                return true;
            }

            return (bool)right.Execute(resolver);
        }
    }

    /// <summary>
    /// Implements the boolean exclusive OR operator
    /// In Visual DB the XOR() function adapter is used
    /// instead of a real operator to keep the parser code clearer
    /// </summary>
    internal class XorNode : Node
    {
        // left and right sub-trees
        private Node left;
        private Node right;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="left">left sub-expression</param>
        /// <param name="right">right sub-expression</param>
        /// <param name="sourceIndex">The position in the source code</param>
        public XorNode(Node left, Node right, int sourceIndex)
            : base(sourceIndex)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Return a JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            // The emitted script calls a function named XOR rather than using an operator, so that
            // function must be defined wherever this script is evaluated.
            sb.Append("XOR((").Append(left.ToJavaScript(resolver)).Append(")");
            sb.Append(", ");
            sb.Append("(").Append(right.ToJavaScript(resolver)).Append("))");

            return sb.ToString();
        }

        /// <summary>
        /// Validate function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure left type is bool
            if (left.GetResultType(resolver) != typeof(bool))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            // make sure right type is bool
            if (right.GetResultType(resolver) != typeof(bool))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            left.Validate(resolver);
            right.Validate(resolver);
        }

        /// <summary>
        /// Gets result type
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // The result is fixed at bool; Validate enforces that both operands are bool as well.
            return typeof(bool);
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            // Both sides always run, because the XOR result depends on both values and has no
            // short-circuit form.
            object leftValue = left.Execute(resolver);
            object rightValue = right.Execute(resolver);

            return ((bool)leftValue ^ (bool)rightValue);
        }
    }

    /// <summary>
    /// Implements the AND operator
    /// </summary>
    internal class AndNode : Node
    {
        // left and right sub-expressions
        private Node left;
        private Node right;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="left">left sub-expression</param>
        /// <param name="right">right sub-expression</param>
        /// <param name="sourceIndex">position in the source code</param>
        public AndNode(Node left, Node right, int sourceIndex)
            : base(sourceIndex)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Converts to JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            // The parentheses keep each operand grouped as written under JavaScript precedence for
            // &&.
            sb.Append("(").Append(left.ToJavaScript(resolver)).Append(")");
            sb.Append(" && ");
            sb.Append("(").Append(right.ToJavaScript(resolver)).Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure left type is bool
            if (left.GetResultType(resolver) != typeof(bool))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            // make sure right type is bool
            if (right.GetResultType(resolver) != typeof(bool))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            left.Validate(resolver);
            right.Validate(resolver);
        }

        /// <summary>
        /// Gets the expression result type
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // The result is fixed at bool; operand types are checked only in Validate.
            return typeof(bool);
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            // This short-circuits like the emitted &&: a false left side returns false without
            // executing the right side.
            if (!(bool)left.Execute(resolver))
            {
                return false;
            }

            return (bool)right.Execute(resolver);
        }
    }

    /// <summary>
    /// Implements the NOT ! operator (boolean negation)
    /// </summary>
    internal class NotNode : Node
    {
        // child node
        private Node child;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sub">child</param>
        /// <param name="sourceIndex">position in the source code</param>
        public NotNode(Node sub, int sourceIndex)
            : base(sourceIndex)
        {
            child = sub;
        }

        /// <summary>
        /// Converts to JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("!");

            // The parentheses make ! apply to the whole child expression, not just to its first
            // term.
            sb.Append("(").Append(child.ToJavaScript(resolver)).Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure child type is bool
            if (child.GetResultType(resolver) != typeof(bool))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            child.Validate(resolver);
        }

        /// <summary>
        /// Gets the expression result type
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // The result is bool whatever the child reports; Validate rejects a child that is not
            // bool.
            return typeof(bool);
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            // The cast throws InvalidCastException if the child yields anything other than a boxed
            // bool.
            return !(bool)child.Execute(resolver);
        }
    }

    /// <summary>
    /// Implements the concatenation operator for strings
    /// </summary>
    internal class ConcatenationNode : Node
    {
        // left and right sub-expressions
        private Node left;
        private Node right;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="left">left sub-expression</param>
        /// <param name="right">right sub-expression</param>
        /// <param name="sourceIndex">position in the source code</param>
        public ConcatenationNode(Node left, Node right, int sourceIndex)
            : base(sourceIndex)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Converts to JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("\"\" + (").Append(left.ToJavaScript(resolver)).Append(")");
            sb.Append(" + ");
            // This emits JavaScript +, and the leading empty string makes it concatenate text
            // rather than add numbers.
            sb.Append("(").Append(right.ToJavaScript(resolver)).Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // There is no type check here. Any operand type is accepted, including the object type
            // of a null constant, because Execute turns every value into text.
            left.Validate(resolver);
            right.Validate(resolver);
        }

        /// <summary>
        /// Gets the expression's result type
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // The result is always string, whatever the operand types are.
            return typeof(string);
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            object leftValue = left.Execute(resolver);
            object rightValue = right.Execute(resolver);

            // A null operand contributes an empty string, so concatenating null and "a" gives "a".
            // Any other value uses its own ToString.
            string ls = leftValue == null ? string.Empty : leftValue.ToString();
            string rs = rightValue == null ? string.Empty : rightValue.ToString();

            return ls + rs;
        }
    }
 
    /// <summary>
    /// Implements the addition operator for numbers
    /// In case either term is a string concatenation is performed instead
    /// </summary>
    internal class AdditionNode : Node
    {
        // left and right sub-expressions
        private Node left;
        private Node right;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="left">left sub-expression</param>
        /// <param name="right">right sub-expression</param>
        /// <param name="sourceIndex">position in the source code</param>
        public AdditionNode(Node left, Node right, int sourceIndex)
            : base(sourceIndex)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Converts to JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("(").Append(left.ToJavaScript(resolver)).Append(")");
            sb.Append(" + ");
            sb.Append("(").Append(right.ToJavaScript(resolver)).Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure left type is number or string
            Type rtypeLeft = left.GetResultType(resolver);

            // Addition alone also admits string operands. Subtraction, multiplication and division
            // accept only int and double.
            if (rtypeLeft != typeof(int) && rtypeLeft != typeof(double) && rtypeLeft != typeof(string))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            // make sure right type is number or string
            Type rtypeRight = right.GetResultType(resolver);

            if (rtypeRight != typeof(int) && rtypeRight != typeof(double) && rtypeRight != typeof(string))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            left.Validate(resolver);
            right.Validate(resolver);
        }

        /// <summary>
        /// Gets the expression's result type
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // This mirrors Execute: a string on either side makes the whole expression a string.
            // The right type is only looked up when the left is not a string.
            Type rtypeLeft = left.GetResultType(resolver);

            // if either side is a string the other is converted to a string
            if (rtypeLeft == typeof(string))
            {
                return typeof(string);
            }

            Type rtypeRight = right.GetResultType(resolver);

            if (rtypeRight == typeof(string))
            {
                return typeof(string);
            }

            // if either side is a double follow C# spec to convert the other to double
            if (rtypeLeft == typeof(double) || rtypeLeft == typeof(float) || rtypeRight == typeof(double) || rtypeRight == typeof(float))
            {
                return typeof(double);
            }

            return typeof(int);
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            // The branch below is chosen from the run-time types of the values, not from
            // GetResultType. The resolver may supply values whose run-time type differs from the
            // static type reported at validation.
            object leftValue = left.Execute(resolver);
            object rightValue = right.Execute(resolver);

            // if either side is a string produce a string result
            // because this is addition on the type object the resolver
            // will return the type it has for the corresponding value in the user interface
            // and this code ensures that string concatenation is performed
            // even if the passed value is not technically a string type, such
            // as a datetime
            if (leftValue is string || rightValue is string)
            {
                // Convert.ToString turns null into an empty string, so "a" + null gives "a". A
                // number on the other side is formatted as text, so "x" + 3 gives "x3".
                return Convert.ToString(leftValue) + Convert.ToString(rightValue);
            }

            // follow C# spec to convert any int into double if either side is a double
            if (leftValue is double || leftValue is float || rightValue is double || rightValue is float)
            {
                // For example, 2 + 0.5 gives 2.5. A float value is widened the same way, even
                // though Validate only admits int, double and string.
                return Convert.ToDouble(leftValue) + Convert.ToDouble(rightValue);
            }

            // Convert.ToInt32 turns a null value into 0, so an int added to a null resolver value
            // returns the int unchanged.
            return Convert.ToInt32(leftValue) + Convert.ToInt32(rightValue);
        }
    }

    /// <summary>
    /// Implements the subtraction operator for numbers
    /// </summary>
    internal class SubtractionNode : Node
    {
        // left and right sub-expressions
        private Node left;
        private Node right;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="left">left sub-expression</param>
        /// <param name="right">right sub-expression</param>
        /// <param name="sourceIndex">position in the source code</param>
        public SubtractionNode(Node left, Node right, int sourceIndex)
            : base(sourceIndex)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Converts to JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            // Both operands are wrapped in parentheses so the child's own operators cannot regroup
            // under JavaScript precedence. For example, a - (b - c) emits (a) - ((b) - (c));
            // without them it would read as (a - b) - c.
            sb.Append("(").Append(left.ToJavaScript(resolver)).Append(")");
            sb.Append(" - ");
            sb.Append("(").Append(right.ToJavaScript(resolver)).Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure left type is number
            Type rtypeLeft = left.GetResultType(resolver);

            if (rtypeLeft != typeof(int) && rtypeLeft != typeof(double))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            // make sure right type is number
            Type rtypeRight = right.GetResultType(resolver);

            if (rtypeRight != typeof(int) && rtypeRight != typeof(double))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            left.Validate(resolver);
            right.Validate(resolver);
        }

        /// <summary>
        /// Gets the expression result type
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // Both operand types are read, and the result is int only when neither side is double
            // or float. For example, 7 - 2 is int 5, while 7 - 2.5 is double 4.5.
            Type rtypeLeft = left.GetResultType(resolver);
            Type rtypeRight = right.GetResultType(resolver);

            // if either side is a double return double
            if (rtypeLeft == typeof(double) || rtypeLeft == typeof(float) || rtypeRight == typeof(double) || rtypeRight == typeof(float))
            {
                return typeof(double);
            }

            // otherwise the expression is an integer
            return typeof(int);
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            object leftValue = left.Execute(resolver);
            object rightValue = right.Execute(resolver);

            // follow C# spec to convert any int into double if either side is a double
            if (leftValue is double || leftValue is float || rightValue is double || rightValue is float)
            {
                return Convert.ToDouble(leftValue) - Convert.ToDouble(rightValue);
            }

            // Convert.ToInt32 maps a null value to 0, so 5 - null gives 5.
            return Convert.ToInt32(leftValue) - Convert.ToInt32(rightValue);
        }
    }

    /// <summary>
    /// Implements the arithmetic remainder operator %
    /// </summary>
    internal class ModNode : Node
    {
        // left and right sub-expressions
        private Node left;
        private Node right;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="left">left sub-expression</param>
        /// <param name="right">right sub-expression</param>
        /// <param name="sourceIndex">Position in the source</param>
        public ModNode(Node left, Node right, int sourceIndex)
            : base(sourceIndex)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Converts to JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("(").Append(left.ToJavaScript(resolver)).Append(")");
            sb.Append(" % ");
            sb.Append("(").Append(right.ToJavaScript(resolver)).Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure left type is int
            if (left.GetResultType(resolver) != typeof(int))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            // make sure right type is int
            if (right.GetResultType(resolver) != typeof(int))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            left.Validate(resolver);
            right.Validate(resolver);
        }

        /// <summary>
        /// Returns the result type which is always int
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // The result is fixed at int because Validate admits only int operands.
            return typeof(int);
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        /// <returns>The result</returns>
        public override object Execute(IResolver resolver)
        {
            object lexpr = left.Execute(resolver);
            object rexpr = right.Execute(resolver);

            // Unboxing needs each value to be a boxed int exactly, and a zero right operand throws
            // DivideByZeroException. The sign of the result follows the dividend, so -7 % 3 is -1,
            // the same as the JavaScript % emitted above.
            return (int)lexpr % (int)rexpr;
        }
    }

    /// <summary>
    /// Implements integer division
    /// </summary>
    internal class IntegerDivisionNode : Node
    {
        // left and right sub-expressions
        private Node left;
        private Node right;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="left">left sub-expression</param>
        /// <param name="right">right sub-expression</param>
        /// <param name="sourceIndex">Location in the source</param>
        public IntegerDivisionNode(Node left, Node right, int sourceIndex)
            : base(sourceIndex)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Converts tree to JavaScript
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            // C# integer division truncates toward zero, and Math.trunc over the floating-point
            // quotient gives the same result in the browser. For example, -7 / 2 gives -3 on both
            // sides, where Math.floor would give -4.
            sb.Append("Math.trunc((").Append(left.ToJavaScript(resolver)).Append(")");
            sb.Append(" / ");
            sb.Append("(").Append(right.ToJavaScript(resolver)).Append("))");

            return sb.ToString();
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure left type is int
            if (left.GetResultType(resolver) != typeof(int))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            // make sure right type is int
            if (right.GetResultType(resolver) != typeof(int))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            left.Validate(resolver);
            right.Validate(resolver);
        }

        /// <summary>
        /// Returns the result type
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // The result is int because both operands must be int; the division truncates.
            return typeof(int);
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            object lexpr = left.Execute(resolver);
            object rexpr = right.Execute(resolver);

            // Integer division truncates toward zero, so 7 / 2 is 3 and -7 / 2 is -3. A zero
            // divisor throws DivideByZeroException.
            return (int)lexpr / (int)rexpr;
        }
    }

    /// <summary>
    /// Implements the multiplication operator
    /// </summary>
    internal class MultiplicationNode : Node
    {
        // left and right sub-expressions
        private Node left;
        private Node right;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="left">left sub-expression</param>
        /// <param name="right">right sub-expression</param>
        /// <param name="sourceIndex">position in the source code</param>
        public MultiplicationNode(Node left, Node right, int sourceIndex)
            : base(sourceIndex)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Converts to JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("(").Append(left.ToJavaScript(resolver)).Append(")");
            sb.Append(" * ");
            sb.Append("(").Append(right.ToJavaScript(resolver)).Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure left type is number
            Type rtypeLeft = left.GetResultType(resolver);

            if (rtypeLeft != typeof(int) && rtypeLeft != typeof(double))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            // make sure right type is number
            Type rtypeRight = right.GetResultType(resolver);

            if (rtypeRight != typeof(int) && rtypeRight != typeof(double))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            left.Validate(resolver);
            right.Validate(resolver);
        }

        /// <summary>
        /// Gets the expression's result type
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // The result is int only when both sides report int. For example, 3 * 4 is int 12,
            // while 3 * 2.5 is double 7.5.
            if (left.GetResultType(resolver) == typeof(int) && right.GetResultType(resolver) == typeof(int))
            {
                return typeof(int);
            }

            return typeof(double);
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            object leftValue = left.Execute(resolver);
            object rightValue = right.Execute(resolver);

            // follow C# spec to convert any int into double if either side is a double
            if (leftValue is int && rightValue is int)
            {
                return (int)leftValue * (int)rightValue;
            }
            else
            {
                return Convert.ToDouble(leftValue) * Convert.ToDouble(rightValue);
            }
        }
    }

    /// <summary>
    /// Implements the division operator 
    /// </summary>
    internal class DivisionNode : Node
    {
        // left and right sub-expressions
        private Node left;
        private Node right;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="left">left sub-expression</param>
        /// <param name="right">right sub-expression</param>
        /// <param name="sourceIndex">position in the source code</param>
        public DivisionNode(Node left, Node right, int sourceIndex)
            : base(sourceIndex)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// Converts to JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("(").Append(left.ToJavaScript(resolver)).Append(")");
            sb.Append(" / ");
            // The emitted / is floating-point division in JavaScript, which matches the double
            // result computed in Execute.
            sb.Append("(").Append(right.ToJavaScript(resolver)).Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure left type is number
            Type rtypeLeft = left.GetResultType(resolver);

            if (rtypeLeft != typeof(int) && rtypeLeft != typeof(double))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            // make sure right type is number
            Type rtypeRight = right.GetResultType(resolver);

            if (rtypeRight != typeof(int) && rtypeRight != typeof(double))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            left.Validate(resolver);
            right.Validate(resolver);
        }

        /// <summary>
        /// Gets the result type 
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // The result is always double, even for two ints, so 7 / 2 gives 3.5, as JavaScript /
            // does. IntegerDivisionNode is the truncating form.
            return typeof(double);
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            object lexpr = left.Execute(resolver);
            object rexpr = right.Execute(resolver);

            // The division is done in doubles, so a zero divisor does not throw. It yields
            // Infinity, or NaN for 0 / 0.
            return Convert.ToDouble(lexpr) / Convert.ToDouble(rexpr);
        }
    }

    /// <summary>
    /// Implements the unary negation - operator
    /// </summary>
    internal class NegationNode : Node
    {
        // child node
        private Node child;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="child">child node</param>
        /// <param name="sourceIndex">position in the source code</param>
        public NegationNode(Node child, int sourceIndex)
            : base(sourceIndex)
        {
            this.child = child;
        }

        /// <summary>
        /// Converts to JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            // The parentheses stop the minus from fusing with a child that itself starts with a
            // minus. Negating -(x) emits -(-(x)) rather than --x, which JavaScript would read as a
            // decrement.
            sb.Append("-(").Append(child.ToJavaScript(resolver)).Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
            // make sure child type is number
            Type rtypeChild = child.GetResultType(resolver);

            if (rtypeChild != typeof(int) && rtypeChild != typeof(double))
            {
                throw new ParserException("type mismatch", SourceIndex);
            }

            child.Validate(resolver);
        }

        /// <summary>
        /// Gets the expression result type
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // An int child gives int. Any other child type reports double, including types that
            // Validate rejects.
            if (child.GetResultType(resolver) == typeof(int))
            {
                return typeof(int);
            }
            else
            {
                return typeof(double);
            }
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            object cexpr = child.Execute(resolver);

            if (cexpr is int)
            {
                // Multiplying by -1 keeps an int as int, so negating 5 gives int -5.
                return -1 * (int)cexpr;
            }

            // Any value that is not an int is unboxed as double, so the child must yield a boxed
            // double here. A float or null value throws InvalidCastException.
            return -1.0 * (double)cexpr;
        }
    }

    /// <summary>
    /// Implements the constant node
    /// </summary>
    internal class ConstantNode : Node
    {
        // the constant value
        private Token value;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">the constant token</param>
        /// <param name="sourceIndex">position in the source code</param>
        public ConstantNode(Token value, int sourceIndex)
            : base(sourceIndex)
        {
            this.value = value;
        }

        /// <summary>
        /// Gets the constant token
        /// </summary>
        public Token GetValue()
        {
            return value;
        }

        /// <summary>
        /// Execution function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override object Execute(IResolver resolver)
        {
            // Returns the token's stored value as is; no conversion is applied here.
            return value.Value;
        }

        /// <summary>
        /// Validation function
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override void Validate(IResolver resolver)
        {
        }

        /// <summary>
        /// Gets the result type of this node and below
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override Type GetResultType(IResolver resolver)
        {
            // The type comes from the token kind, not from the stored value, so it is fixed when
            // the formula is parsed.
            switch (value.TokenType)
            {
                case TokenType.String:
                    return typeof(string);
                case TokenType.Boolean:
                    return typeof(bool);
                case TokenType.Integer:
                    return typeof(int);
                case TokenType.Double:
                    return typeof(double);
                case TokenType.Null:
                    // A null constant reports object. Every operator above except concatenation
                    // rejects that in Validate.
                    return typeof(object);
                default:
                    // This is reached for any token type the switch does not list. It is reported
                    // as an internal error at this constant's position.
                    throw new ParserException("Internal error: Invalid constant", SourceIndex);
            }
        }

        /// <summary>
        /// Converts to JavaScript representation
        /// </summary>
        /// <param name="resolver">Provides symbol resolution</param>
        public override string ToJavaScript(IResolver resolver)
        {
            StringBuilder sb = new StringBuilder();

            switch (value.TokenType)
            {
                case TokenType.String:
                    // JavaScriptEncoder.Default escapes characters such as the double quote and
                    // backslash, so the value stays inside the surrounding quotes. A null string
                    // value emits "".
                    sb.Append("\"").Append(JavaScriptEncoder.Default.Encode((string)value.Value ?? string.Empty)).Append("\"");
                    break;
                case TokenType.Null:
                    sb.Append("null");
                    break;
                case TokenType.Boolean:
                    // bool.ToString gives True or False, and lowercasing turns these into the
                    // JavaScript literals true and false.
                    sb.Append(value.Value.ToString().ToLowerInvariant());
                    break;
                default:
                    // Integers and doubles are emitted using their invariant-culture text.
                    sb.Append(Convert.ToString(value.Value, CultureInfo.InvariantCulture));
                    break;
            }

            return sb.ToString();
        }
    }
}
