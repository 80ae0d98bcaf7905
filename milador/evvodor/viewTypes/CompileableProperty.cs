/*
 * Evaluates a text expression with NCalc and exposes the result as display text. Each parameter
 * name in the expression is resolved by calling the function registered for that name through
 * SetParameter. Reading StringRepresentation evaluates on the first read and then keeps returning
 * the stored text. Compile evaluates again and raises a change notification. Parameters registered
 * after the first read only take effect once Compile is called.
 */
using System;
using System.Collections.Generic;
using milador.core;

namespace milador.evvodor.viewTypes
{
    public class CompileableProperty : PropertyNotificationObject
    {
        private readonly string _expression;
        /// <summary>
        /// Keyed by the parameter name as it appears in the expression. get looks names up here, so
        /// a name without an entry throws during evaluation, and compile turns that into a null
        /// result.
        /// </summary>
        private readonly Dictionary<string, Func<object>> _functions = new Dictionary<string, Func<object>>();
        /// <summary>
        /// Set in compile's finally block, so a failed evaluation also counts as loaded and the
        /// getter does not retry it.
        /// </summary>
        private bool _isLazyLoaded;
        private string _stringRepresentation;

        public CompileableProperty(string expression)
        {
            _expression = expression;
        }

        public void SetParameter(string parameterName, Func<object> function)
        {
            // Removing before Add avoids the ArgumentException that a duplicate key would raise;
            // the latest function registered for a name replaces the earlier one.
            if (_functions.ContainsKey(parameterName))
            {
                _functions.Remove(parameterName);
            }
            _functions.Add(parameterName, function);
        }

        public string StringRepresentation
        {
            get
            {
                // The getter writes the field directly instead of using the setter, so the first
                // lazy evaluation raises no PropertyChanged.
                if (!_isLazyLoaded)
                {
                    _stringRepresentation = compile();
                }
                return _stringRepresentation;
            }
            private set
            {
                SetNotifyValue(ref _stringRepresentation, value, "StringRepresentation");
            }
        }

        public override string ToString()
        {
            return StringRepresentation;
        }

        private string compile()
        {
            try
            {
                var expressionToCompile = new NCalc.Expression(_expression);
                expressionToCompile.EvaluateParameter += (name, args) =>
                {
                    // Runs for every parameter NCalc meets during Evaluate, so the registered
                    // functions are called on each evaluation, not at registration.
                    args.Result = get(name);
                    args.HasResult = true;
                };
                var expressionResult = expressionToCompile.Evaluate();
                // Doubles keep at most two decimals in the current culture; for example 2.3456
                // becomes "2.35" and 4.0 becomes "4".
                if (expressionResult is double)
                {
                    return ((double) expressionResult).ToString("0.##");
                }
                return expressionResult.ToString();
            }
            catch
            {
                // Any failure yields null instead of an exception, including an unknown parameter,
                // a throwing parameter function or a null result from Evaluate.
                return null;
            }
            finally
            {
                _isLazyLoaded = true;
            }
        }

        /// <summary>
        /// the compilation is lazy, but in some rare cases we need a fixed value.
        /// </summary>
        public void Compile()
        {
            // Goes through the private setter, so bound views receive PropertyChanged, unlike the
            // lazy path in the getter.
            StringRepresentation = compile();
        }

        private object get(string parameterName)
        {
            return _functions[parameterName].Invoke();
        }
    }
}
