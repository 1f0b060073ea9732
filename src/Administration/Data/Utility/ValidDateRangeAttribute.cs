/*
 * A validation attribute placed on a start date. It compares that date with the end date property
 * named in the constructor. Both values are turned into DateTimeOffset by parsing their ToString
 * text. No dates at all, or a start date alone, pass. An end date without a start date fails, as
 * does text that does not parse or a start date later than the end date. Equal dates pass.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Administration.Data.Utility
{
    public class ValidDateRangeAttribute : ValidationAttribute
    {
        private readonly string _comparisonProperty;

        public ValidDateRangeAttribute(string comparisonProperty)
        {
            _comparisonProperty = comparisonProperty;
        }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            // The property is found by reflection, so a wrong name throws instead of failing
            // validation.
            PropertyInfo matchingProperty = validationContext.ObjectType.GetProperty(_comparisonProperty);

            if (matchingProperty == null)
            {
                throw new ArgumentException($"Property '{_comparisonProperty}' not found.");
            }

            object? lookupValue = matchingProperty.GetValue(validationContext.ObjectInstance);

            if (value == null && lookupValue == null)
            { 
                return ValidationResult.Success;
            }

            // Only the end date is set here. The opposite case, a start date alone, passes the
            // checks below.
            if  (lookupValue != null && value == null)
                return new ValidationResult("Start date must be provided if end date is provided.");

            // Attempt to parse the start date value
            if (value != null && !DateTimeOffset.TryParse(value.ToString(), out DateTimeOffset start))
                return new ValidationResult("Invalid start date format.");

            // Attempt to parse the end date value
            if (lookupValue != null && !DateTimeOffset.TryParse(lookupValue.ToString(), out DateTimeOffset end))
                return new ValidationResult("Invalid end date format.");

            // Both values are parsed again for the comparison. Example: a start one day after the
            // end fails; the same instant passes.
            if (value != null && lookupValue != null && DateTimeOffset.Parse(value.ToString()) > DateTimeOffset.Parse(lookupValue.ToString()))
            {
                return new ValidationResult("Start date must be earlier than or equal to end date.");
            }

            return ValidationResult.Success;
        }
    }
}
