// Stand-in for the CSLA validation rules (not served by NuGet): the rules, broken-rule list and
// exception that Acesso.Library calls, with descriptions in Portuguese.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Csla.Validation
{
    public delegate bool RuleHandler(object target, RuleArgs e);

    public class RuleArgs
    {
        public RuleArgs(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }

        public string Description { get; set; }
    }

    /// <summary>
    /// This stub gives only Count and the joined descriptions, unlike CSLA, whose collection lists
    /// each broken rule as a BrokenRule item.
    /// </summary>
    public class BrokenRulesCollection
    {
        internal readonly List<RuleArgs> Rules = new List<RuleArgs>();

        public int Count
        {
            get { return Rules.Count; }
        }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, Rules.Select(rule => rule.Description));
        }
    }

    public class ValidationRules
    {
        private readonly object _target;
        private readonly List<KeyValuePair<RuleHandler, RuleArgs>> _rules = new List<KeyValuePair<RuleHandler, RuleArgs>>();
        private readonly List<KeyValuePair<string, string>> _dependants = new List<KeyValuePair<string, string>>();

        internal ValidationRules(object target)
        {
            _target = target;
        }

        internal BrokenRulesCollection BrokenRules { get; } = new BrokenRulesCollection();

        public void AddRule(RuleHandler handler, string propertyName)
        {
            AddRule(handler, new RuleArgs(propertyName));
        }

        public void AddRule(RuleHandler handler, RuleArgs args)
        {
            _rules.Add(new KeyValuePair<RuleHandler, RuleArgs>(handler, args));
        }

        public void AddDependantProperty(string propertyName, string dependantPropertyName, bool isBidirectional)
        {
            _dependants.Add(new KeyValuePair<string, string>(propertyName, dependantPropertyName));
            if (isBidirectional)
                _dependants.Add(new KeyValuePair<string, string>(dependantPropertyName, propertyName));
        }

        public void CheckRules()
        {
            _rules.ForEach(Check);
        }

        /// <summary>Checks the rules of the property and of the properties that depend on it.</summary>
        public void CheckRules(string propertyName)
        {
            var names = new HashSet<string>(_dependants.Where(d => d.Key == propertyName).Select(d => d.Value)) { propertyName };
            _rules.Where(rule => names.Contains(rule.Value.PropertyName)).ToList().ForEach(Check);
        }

        private void Check(KeyValuePair<RuleHandler, RuleArgs> rule)
        {
            BrokenRules.Rules.Remove(rule.Value);
            if (!rule.Key(_target, rule.Value))
                BrokenRules.Rules.Add(rule.Value);
        }
    }

    public static class CommonRules
    {
        public class MaxLengthRuleArgs : RuleArgs
        {
            public MaxLengthRuleArgs(string propertyName, int maxLength) : base(propertyName)
            {
                MaxLength = maxLength;
            }

            public int MaxLength { get; }
        }

        public static bool StringRequired(object target, RuleArgs e)
        {
            if (PropertyValue(target, e).Length > 0)
                return true;
            e.Description = string.Format("{0} é obrigatório.", e.PropertyName);
            return false;
        }

        public static bool StringMaxLength(object target, RuleArgs e)
        {
            int maxLength = ((MaxLengthRuleArgs)e).MaxLength;
            if (PropertyValue(target, e).Length <= maxLength)
                return true;
            e.Description = string.Format("{0} não pode ter mais de {1} caracteres.", e.PropertyName, maxLength);
            return false;
        }

        private static string PropertyValue(object target, RuleArgs e)
        {
            return (string)target.GetType().GetProperty(e.PropertyName).GetValue(target) ?? string.Empty;
        }
    }

    /// <summary>A rule of the database, with a message written for the user.</summary>
    public class DatabaseValidationException : Exception
    {
        public DatabaseValidationException(string message) : base(message)
        {
        }
    }
}
