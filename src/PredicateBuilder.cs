/*
 * Builds LINQ filter expressions that test entity properties, named as strings, for equality with
 * given values, so queries can be written without a typed lambda. Each public method uses
 * reflection and expression trees to turn a name and a value into x.Property == constant. It then
 * folds that test onto a seed, always-true for AND and always-false for OR, through private
 * combinators that invoke the second lambda with the first lambda's parameter. The dictionary
 * overloads repeat this for every entry, so an empty dictionary yields a filter that matches every
 * row (AND) or no row (OR).
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;

namespace VelraTra
{
    public static class PredicateBuilder
    {
        /// <summary>
        /// True is the identity for AndAlso and false for OrElse, so starting from these seeds
        /// leaves the combined filter equal to the added conditions alone.
        /// </summary>
        private static Expression<Func<T, bool>> True<T>() { return f => true; }
        private static Expression<Func<T, bool>> False<T>() { return f => false; }

        /// <summary>
        /// expr2 is applied to expr1's parameter through an Invoke node rather than having its own
        /// parameter replaced, so the two lambdas may use different parameter objects. OrElse
        /// evaluates the second operand only when the first is false.
        /// </summary>
        private static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            var invokedExpr = Expression.Invoke(expr2, expr1.Parameters.Cast<Expression>());
            return Expression.Lambda<Func<T, bool>>(Expression.OrElse(expr1.Body, invokedExpr), expr1.Parameters);
        }

        /// <summary>
        /// Works like Or but joins the two with AndAlso, so the second condition is evaluated only
        /// when the first is true.
        /// </summary>
        private static Expression<Func<T, bool>> And<T>(Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            var invokedExpr = Expression.Invoke(expr2, expr1.Parameters.Cast<Expression>());
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(expr1.Body, invokedExpr), expr1.Parameters);
        }

        /// <summary>
        /// Expression condition query. Use the same operator AND.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propertyName">property name</param>
        /// <param name="propertyValue">property value</param>
        /// <returns>condition expression</returns>
        public static Expression<Func<T, bool>> And<T>(String propertyName, object propertyValue)
        {
            Type type = typeof(T);
            ParameterExpression paramExpression = Expression.Parameter(typeof(T), "and");
            PropertyInfo pioName = type.GetProperty(propertyName);
            // An unknown property name makes Expression.Property throw ArgumentException here,
            // before pioName, which would be null, is read.
            Expression leftExpr = Expression.Property(paramExpression, propertyName);

            Type pioPropertyType = pioName.PropertyType;
            // A typed constant cannot hold null for a non-nullable int, so null becomes 0:
            // And("ParentId", null) on an int property gives x => true && x.ParentId == 0. Other
            // value types get no such substitution. The value must already be of the property's
            // type, so a boxed long passed for an int property makes Expression.Constant throw.
            if (pioPropertyType == typeof(int) && propertyValue == null)
            {
                propertyValue = 0;
            }

            Expression rightExpr = Expression.Constant(propertyValue, pioName.PropertyType);
            Expression queryExpr = Expression.Equal(leftExpr, rightExpr);
            Expression<Func<T, bool>> expr = Expression.Lambda<Func<T, bool>>(queryExpr, paramExpression);

            return And<T>(True<T>(), expr);
        }

        /// <summary>
        /// Expression condition query. Use many property and value. Use the same operator AND.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dicProperty">dictionary {key - value}, key is property name, value is property value</param>
        /// <returns>condition expression</returns>
        public static Expression<Func<T, bool>> And<T>(Dictionary<String, object> dicProperty)
        {
            Type type = typeof(T);
            ParameterExpression paramExpression = Expression.Parameter(typeof(T), "entity");

            Type pioPropertyType = null;

            Expression leftExpr = null;
            Expression rightExpr = null;
            Expression queryExpr = null;

            // Every entry is ANDed onto this seed in dictionary enumeration order, and all
            // per-entry lambdas share the one parameter expression.
            Expression<Func<T, bool>> filter = True<T>();
            foreach (KeyValuePair<String, object> item in dicProperty)
            {
                String propertyName = item.Key;
                object propertyValue = item.Value;

                PropertyInfo pioName = type.GetProperty(propertyName);

                leftExpr = Expression.Property(paramExpression, propertyName);

                pioPropertyType = pioName.PropertyType;
                if (pioPropertyType == typeof(int) && propertyValue == null)
                {
                    propertyValue = 0;
                }

                rightExpr = Expression.Constant(propertyValue, pioName.PropertyType);
                queryExpr = Expression.Equal(leftExpr, rightExpr);
                Expression<Func<T, bool>> expr = Expression.Lambda<Func<T, bool>>(queryExpr, paramExpression);

                filter = And<T>(filter, expr);
            }

            return filter;
        }

        /// <summary>
        /// Expression condition query. Use the same operator OR.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propertyName">property name</param>
        /// <param name="propertyValue">property value</param>
        /// <returns>condition expression</returns>
        public static Expression<Func<T, bool>> Or<T>(String propertyName, object propertyValue)
        {
            Type type = typeof(T);
            ParameterExpression paramExpression = Expression.Parameter(typeof(T), "or");
            PropertyInfo pioName = type.GetProperty(propertyName);
            Expression leftExpr = Expression.Property(paramExpression, propertyName);

            Type pioPropertyType = pioName.PropertyType;
            if (pioPropertyType == typeof(int) && propertyValue == null)
            {
                propertyValue = 0;
            }

            Expression rightExpr = Expression.Constant(propertyValue, pioName.PropertyType);
            Expression queryExpr = Expression.Equal(leftExpr, rightExpr);
            Expression<Func<T, bool>> expr = Expression.Lambda<Func<T, bool>>(queryExpr, paramExpression);

            // Seeding with false makes the result equivalent to x => false || x.Property == value,
            // that is, just the single test.
            return Or<T>(False<T>(), expr);
        }

        /// <summary>
        /// Expression condition query. Use many property and value. Use the same operator OR.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dicProperty">dictionary {key - value}, key is property name, value is property value</param>
        /// <returns>condition expression</returns>
        public static Expression<Func<T, bool>> Or<T>(Dictionary<String, object> dicProperty)
        {
            Type type = typeof(T);
            ParameterExpression paramExpression = Expression.Parameter(typeof(T), "parameter");

            Type pioPropertyType = null;

            Expression leftExpr = null;
            Expression rightExpr = null;
            Expression queryExpr = null;

            // Each entry widens the filter: {"A":1,"B":2} gives x => (false || x.A == 1) || x.B ==
            // 2, so a row that matches either entry passes.
            Expression<Func<T, bool>> filter = False<T>();
            foreach (KeyValuePair<String, object> item in dicProperty)
            {
                String propertyName = item.Key;
                object propertyValue = item.Value;

                PropertyInfo pioName = type.GetProperty(propertyName);

                leftExpr = Expression.Property(paramExpression, propertyName);

                pioPropertyType = pioName.PropertyType;
                if (pioPropertyType == typeof(int) && propertyValue == null)
                {
                    propertyValue = 0;
                }

                rightExpr = Expression.Constant(propertyValue, pioName.PropertyType);
                queryExpr = Expression.Equal(leftExpr, rightExpr);
                Expression<Func<T, bool>> expr = Expression.Lambda<Func<T, bool>>(queryExpr, paramExpression);

                filter = Or<T>(filter, expr);
            }

            return filter;
        }
    }
}
