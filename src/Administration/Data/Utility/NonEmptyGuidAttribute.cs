/*
 * A validation attribute that checks a different property, named in the constructor, instead of
 * the value it is attached to. It fails only when that property holds Guid.Empty.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Administration.Data.Utility
{
    public class NonEmptyGuidAttribute : ValidationAttribute
    {
        private readonly string _propertyName;

        public NonEmptyGuidAttribute(string propertyName)
        {
            _propertyName = propertyName;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // The property is found by reflection on the runtime type. A wrong name throws
            // ArgumentException instead of giving a validation failure.
            PropertyInfo matchingProperty = validationContext.ObjectType.GetProperty(_propertyName);

            if (matchingProperty == null)
            {
                throw new ArgumentException($"Property '{_propertyName}' not found.");
            }

            object lookupValue = matchingProperty.GetValue(validationContext.ObjectInstance);

            // A null or non-Guid value passes. A Guid? that has a value boxes to Guid, so it is
            // still checked.
            if (lookupValue is Guid guid)
            {
                if (guid == Guid.Empty)
                {
                    return new ValidationResult(this.ErrorMessage);
                }
            }

            return ValidationResult.Success;
        }
    }
}
