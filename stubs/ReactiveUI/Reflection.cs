// A small stand-in for ReactiveUI 6.x (property-chain observation), written from its callers here,
// handing on to System.Reactive 3.1.1.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;

namespace ReactiveUI
{
    /// <summary>
    /// Turns an expression such as x => x.A.B into its chain of members and watches the chain for
    /// changes through INotifyPropertyChanged. Fields may appear in the chain; they are read but
    /// never raise changes themselves.
    /// </summary>
    internal static class Reflection
    {
        public static MemberInfo[] GetMemberChain(LambdaExpression expression)
        {
            var chain = new List<MemberInfo>();
            var body = expression.Body;
            while (true)
            {
                while (body.NodeType == ExpressionType.Convert || body.NodeType == ExpressionType.ConvertChecked)
                    body = ((UnaryExpression)body).Operand;

                if (body is ParameterExpression) break;

                var member = body as MemberExpression;
                if (member == null || member.Expression == null)
                    throw new NotSupportedException("Only chains of properties or fields are supported: " + expression);

                chain.Insert(0, member.Member);
                body = member.Expression;
            }

            if (chain.Count == 0)
                throw new NotSupportedException("The expression names no property: " + expression);
            return chain.ToArray();
        }

        public static string GetPropertyName(LambdaExpression expression)
        {
            var chain = GetMemberChain(expression);
            return chain[chain.Length - 1].Name;
        }

        public static object GetValue(MemberInfo member, object source)
        {
            var property = member as PropertyInfo;
            return property != null ? property.GetValue(source, null) : ((FieldInfo)member).GetValue(source);
        }

        public static void SetValue(MemberInfo member, object target, object value)
        {
            var property = member as PropertyInfo;
            var type = property != null ? property.PropertyType : ((FieldInfo)member).FieldType;
            value = ConvertTo(value, type);

            if (property != null)
                property.SetValue(target, value, null);
            else
                ((FieldInfo)member).SetValue(target, value);
        }

        static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying.IsInstanceOfType(value)) return value;
            return Convert.ChangeType(value, underlying);
        }

        /// <summary>
        /// The value at the end of the chain: the current one first, then one each time a link
        /// raises a change. An intermediate null stops values until that link changes again.
        /// </summary>
        public static IObservable<object> ObserveChain(object root, MemberInfo[] chain)
        {
            return ObserveLink(root, chain, 0);
        }

        static IObservable<object> ObserveLink(object source, MemberInfo[] chain, int index)
        {
            if (source == null) return Observable.Never<object>();

            var member = chain[index];
            var values = PropertyChanges(source, member.Name)
                .StartWith(Unit.Default)
                .Select(_ => GetValue(member, source));

            if (index == chain.Length - 1) return values;
            return values.Select(next => ObserveLink(next, chain, index + 1)).Switch();
        }

        static IObservable<Unit> PropertyChanges(object source, string propertyName)
        {
            var notifier = source as INotifyPropertyChanged;
            if (notifier == null) return Observable.Never<Unit>();

            return Observable.Create<Unit>(observer =>
            {
                PropertyChangedEventHandler handler = (sender, e) =>
                {
                    // An empty name means every property changed.
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == propertyName)
                        observer.OnNext(Unit.Default);
                };
                notifier.PropertyChanged += handler;
                return () => notifier.PropertyChanged -= handler;
            });
        }
    }
}
