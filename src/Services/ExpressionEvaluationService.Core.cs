/*
 * Evaluates boolean expressions against named variables with a DynamicExpresso interpreter,
 * returning any error as a null result plus message instead of throwing. The static entry points
 * first register every variable on a fresh interpreter. They then evaluate either one expression
 * or a Guid-keyed batch.
 */
using AutoMapper;
using DynamicExpresso;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Interfaces;
using System;
using System.Collections.Generic;

namespace AlveNia.Application.Services
{
    public class ExpressionEvaluationService : BaseService, IExpressionEvaluationService
    {
        public ExpressionEvaluationService(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
        {
        }

        public static (bool? result, string errorMsg) EvaluateCondition(string expression, Dictionary<string, object> variables)
        {
            var interpreter = new Interpreter();
            SetVariable(interpreter, variables);
            return EvaluateCondition(interpreter, expression);
        }

        /// <summary>
        /// One interpreter serves the whole batch, so a failing expression yields its own null
        /// entry and the rest still run.
        /// </summary>
        public static Dictionary<Guid, (bool? result, string errorMsg)> EvaluateConditions(Dictionary<Guid, string> expression, Dictionary<string, object> variables)
        {
            var interpreter = new Interpreter();
            SetVariable(interpreter, variables);
            var results = new Dictionary<Guid, (bool? result, string errorMsg)>();
            foreach (var item in expression)
            {
                results.Add(item.Key, EvaluateCondition(interpreter, item.Value));
            }

            return results;
        }
        private static void SetVariable(Interpreter interpreter, Dictionary<string, object> variables)
        {
            foreach (var item in variables)
            {
                interpreter.SetVariable(item.Key, item.Value);
            }
        }

        private static (bool? result, string errorMsg) EvaluateCondition(Interpreter interpreter, string expression)
        {
            try
            {
                return (interpreter.Eval<bool>(expression), null);
            }
            catch (Exception ex)
            {
                // Callers must read null as "could not evaluate", distinct from false.
                return (null, $"Error in validating {expression}. ErrorMsg:{ex.Message}");
            }
        }
    }
}
