// Stand-in for System.Workflow.Activities.Rules and System.Workflow.ComponentModel.Compiler.ValidationError (the
// .NET Framework rules engine), which no package served here provides. A rule holds its condition and its then
// and else actions as short expression texts: a call of a public method of the target, Name(arg, ...), whose
// arguments are string, number or true/false literals or calls; a condition may also compare two such expressions
// (==, !=, <, >, <=, >=) or negate one (!). Execute first checks every expression against the validation's type,
// then runs the rules in order on the target. No chaining, priorities or CodeDom.

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Workflow.ComponentModel.Compiler;

namespace System.Workflow.ComponentModel.Compiler
{
    /// <summary>
    /// An expression of a rule that does not fit the type the rules are validated against.
    /// </summary>
    public class ValidationError
    {
        public ValidationError(string errorText, int errorNumber, string propertyName)
        {
            ErrorText = errorText;
            ErrorNumber = errorNumber;
            PropertyName = propertyName;
        }

        public int ErrorNumber { get; private set; }

        public string ErrorText { get; private set; }

        /// <summary>
        /// The name of the rule that holds the expression.
        /// </summary>
        public string PropertyName { get; private set; }
    }
}

namespace System.Workflow.Activities.Rules
{
    /// <summary>
    /// A rule: when its condition holds (or it has none) its then-actions run, else its else-actions.
    /// </summary>
    public class Rule
    {
        public Rule(string name)
        {
            Name = name;
            ThenActions = new List<string>();
            ElseActions = new List<string>();
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Condition { get; set; }

        public IList<string> ThenActions { get; private set; }

        public IList<string> ElseActions { get; private set; }
    }

    /// <summary>
    /// Rules run in the order they were added.
    /// </summary>
    public class RuleSet
    {
        public RuleSet()
        {
            Rules = new List<Rule>();
        }

        public ICollection<Rule> Rules { get; private set; }

        /// <summary>
        /// Checks every expression of every rule against the validation's type, then runs the rules on the target.
        /// </summary>
        public void Execute(RuleExecution ruleExecution)
        {
            RuleValidation validation = ruleExecution.Validation;

            foreach (Rule rule in Rules)
            {
                IEnumerable<string> texts = rule.ThenActions.Concat(rule.ElseActions);
                if (!string.IsNullOrEmpty(rule.Condition))
                {
                    texts = texts.Concat(new[] { rule.Condition });
                }

                foreach (string text in texts)
                {
                    try
                    {
                        RuleExpression.Parse(text).Validate(validation.ThisType, rule.Name, validation.Errors);
                    }
                    catch (FormatException exc)
                    {
                        validation.Errors.Add(new ValidationError(exc.Message, 1, rule.Name));
                    }
                }
            }

            if (validation.Errors.Count > 0)
            {
                throw new RuleSetValidationException("The rule set does not fit " + validation.ThisType.FullName + ".", validation.Errors);
            }

            foreach (Rule rule in Rules)
            {
                bool condition = string.IsNullOrEmpty(rule.Condition) || (bool)RuleExpression.Parse(rule.Condition).Evaluate(ruleExecution.ThisObject);

                foreach (string action in condition ? rule.ThenActions : rule.ElseActions)
                {
                    RuleExpression.Parse(action).Evaluate(ruleExecution.ThisObject);
                }
            }
        }
    }

    /// <summary>
    /// The type the rules are checked against, and the errors found.
    /// </summary>
    public class RuleValidation
    {
        /// <summary>
        /// The type provider argument is ignored in this stub, whereas the real RuleValidation uses
        /// it to resolve the types that rules name.
        /// </summary>
        public RuleValidation(Type thisType, object typeProvider)
        {
            ThisType = thisType;
            Errors = new List<ValidationError>();
        }

        public Type ThisType { get; private set; }

        public IList<ValidationError> Errors { get; private set; }
    }

    /// <summary>
    /// The object the rules run on.
    /// </summary>
    public class RuleExecution
    {
        public RuleExecution(RuleValidation validation, object thisObject)
        {
            Validation = validation;
            ThisObject = thisObject;
        }

        public RuleValidation Validation { get; private set; }

        public object ThisObject { get; private set; }
    }

    /// <summary>
    /// Thrown by Execute when an expression does not fit the validation's type.
    /// </summary>
    public class RuleSetValidationException : Exception
    {
        public RuleSetValidationException(string message, IList<ValidationError> errors) : base(message)
        {
            Errors = errors;
        }

        public IList<ValidationError> Errors { get; private set; }
    }

    /// <summary>
    /// One parsed expression text: a literal, a call of a method of the target, a negation or a comparison.
    /// </summary>
    internal class RuleExpression
    {
        private static readonly string[] Comparisons = { "==", "!=", "<=", ">=", "<", ">" };

        private string _method;
        private object _literal;
        private string _operator;
        private readonly List<RuleExpression> _operands = new List<RuleExpression>();

        public static RuleExpression Parse(string text)
        {
            int position = 0;
            RuleExpression expression = ParseCondition(text, ref position);

            SkipSpaces(text, ref position);
            if (position < text.Length)
            {
                throw new FormatException("Unexpected '" + text.Substring(position) + "' in '" + text + "'.");
            }

            return expression;
        }

        /// <summary>
        /// Adds an error for each call of a method that the type lacks or that takes another number of arguments.
        /// </summary>
        public void Validate(Type type, string ruleName, IList<ValidationError> errors)
        {
            // This stub checks only the method name and the argument count. The real validator
            // also checks argument types and requires a condition to be Boolean. Here those
            // mismatches show up only when Execute runs: either as an InvalidOperationException
            // when no overload fits, or as an InvalidCastException when a condition yields
            // something other than a bool.
            if (_method != null)
            {
                MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == _method).ToArray();

                if (methods.Length == 0)
                {
                    errors.Add(new ValidationError("Method '" + _method + "' does not exist on type '" + type.FullName + "'.", 2, ruleName));
                }
                else if (!methods.Any(m => m.GetParameters().Length == _operands.Count))
                {
                    errors.Add(new ValidationError("Method '" + _method + "' takes no " + _operands.Count + " arguments.", 3, ruleName));
                }
            }

            foreach (RuleExpression operand in _operands)
            {
                operand.Validate(type, ruleName, errors);
            }
        }

        public object Evaluate(object target)
        {
            if (_method != null)
            {
                object[] arguments = _operands.Select(o => o.Evaluate(target)).ToArray();

                foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.Name != _method || parameters.Length != arguments.Length)
                    {
                        continue;
                    }

                    object[] converted = new object[arguments.Length];
                    bool fits = true;
                    for (int i = 0; i < arguments.Length && fits; i++)
                    {
                        fits = TryConvert(arguments[i], parameters[i].ParameterType, out converted[i]);
                    }

                    if (fits)
                    {
                        return method.Invoke(target, converted);
                    }
                }

                throw new InvalidOperationException("No form of '" + _method + "' takes these arguments.");
            }

            if (_operator == "!")
            {
                return !(bool)_operands[0].Evaluate(target);
            }

            if (_operator != null)
            {
                return Compare(_operands[0].Evaluate(target), _operands[1].Evaluate(target));
            }

            return _literal;
        }

        private bool Compare(object left, object right)
        {
            int order;
            if (IsNumber(left) && IsNumber(right))
            {
                order = Convert.ToDecimal(left).CompareTo(Convert.ToDecimal(right));
            }
            else if (_operator == "==" || _operator == "!=")
            {
                return Equals(left, right) == (_operator == "==");
            }
            else
            {
                order = Comparer.Default.Compare(left, right);
            }

            switch (_operator)
            {
                case "==": return order == 0;
                case "!=": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                default: return order >= 0;
            }
        }

        private static bool IsNumber(object value)
        {
            return value is decimal || value is int || value is long || value is double || value is float;
        }

        private static bool TryConvert(object value, Type type, out object converted)
        {
            converted = value;
            if (value == null)
            {
                return !type.IsValueType;
            }

            if (type.IsInstanceOfType(value))
            {
                return true;
            }

            if (!IsNumber(value) || !(type.IsPrimitive || type == typeof(decimal)))
            {
                return false;
            }

            converted = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return true;
        }

        private static RuleExpression ParseCondition(string text, ref int position)
        {
            SkipSpaces(text, ref position);
            if (Peek(text, position) == '!')
            {
                position++;
                var negation = new RuleExpression { _operator = "!" };
                negation._operands.Add(ParseOperand(text, ref position));
                return negation;
            }

            RuleExpression left = ParseOperand(text, ref position);
            SkipSpaces(text, ref position);

            foreach (string comparison in Comparisons)
            {
                if (string.CompareOrdinal(text, position, comparison, 0, comparison.Length) == 0)
                {
                    position += comparison.Length;
                    var expression = new RuleExpression { _operator = comparison };
                    expression._operands.Add(left);
                    expression._operands.Add(ParseOperand(text, ref position));
                    return expression;
                }
            }

            return left;
        }

        private static RuleExpression ParseOperand(string text, ref int position)
        {
            SkipSpaces(text, ref position);
            int start = position;
            char quote = Peek(text, position);

            if (quote == '"' || quote == '\'')
            {
                int end = text.IndexOf(quote, start + 1);
                if (end < 0)
                {
                    throw new FormatException("A string is not closed in '" + text + "'.");
                }

                position = end + 1;
                return new RuleExpression { _literal = text.Substring(start + 1, end - start - 1) };
            }

            while (position < text.Length && (char.IsLetterOrDigit(text[position]) || "_.-".IndexOf(text[position]) >= 0))
            {
                position++;
            }

            string word = text.Substring(start, position - start);
            decimal number;

            if (word == "true" || word == "false")
            {
                return new RuleExpression { _literal = word == "true" };
            }

            if (decimal.TryParse(word, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
            {
                return new RuleExpression { _literal = number };
            }

            SkipSpaces(text, ref position);
            if (word.Length == 0 || Peek(text, position) != '(')
            {
                throw new FormatException("Expected a literal or a call at " + start + " in '" + text + "'.");
            }

            var call = new RuleExpression { _method = word };
            position++;
            SkipSpaces(text, ref position);

            if (Peek(text, position) == ')')
            {
                position++;
                return call;
            }

            while (true)
            {
                call._operands.Add(ParseOperand(text, ref position));
                SkipSpaces(text, ref position);

                char next = Peek(text, position++);
                if (next == ')')
                {
                    return call;
                }

                if (next != ',')
                {
                    throw new FormatException("Expected ',' or ')' at " + (position - 1) + " in '" + text + "'.");
                }
            }
        }

        private static char Peek(string text, int position)
        {
            return position < text.Length ? text[position] : '\0';
        }

        private static void SkipSpaces(string text, ref int position)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
            {
                position++;
            }
        }
    }
}
