// Stand-in for AutoMapper's static API of versions up to 4 (Mapper.CreateMap<TSource, TDestination>().ForMember(...),
// Mapper.Map<T>(source)): only the members the on-premises AD managers call. A map sets each configured destination
// member from its MapFrom function or UseValue value; Ignore leaves a member unset until a later ForMember configures it.
// Map finds the map by the source's runtime type or its nearest base type that has one.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace AutoMapper
{
    public static class Mapper
    {
        private static readonly Dictionary<Tuple<Type, Type>, Dictionary<string, Func<object, object>>> Maps =
            new Dictionary<Tuple<Type, Type>, Dictionary<string, Func<object, object>>>();

        public static IMappingExpression<TSource, TDestination> CreateMap<TSource, TDestination>()
        {
            var members = new Dictionary<string, Func<object, object>>();
            lock (Maps)
            {
                Maps[Tuple.Create(typeof(TSource), typeof(TDestination))] = members;
            }
            return new MappingExpression<TSource, TDestination>(members);
        }

        public static TDestination Map<TDestination>(object source)
        {
            if (source == null)
            {
                return default(TDestination);
            }
            Dictionary<string, Func<object, object>> members = null;
            for (var type = source.GetType(); type != null && members == null; type = type.BaseType)
            {
                lock (Maps)
                {
                    Maps.TryGetValue(Tuple.Create(type, typeof(TDestination)), out members);
                }
            }
            if (members == null)
            {
                // A missing map throws InvalidOperationException in this stub, where AutoMapper
                // throws its own AutoMapperMappingException.
                throw new InvalidOperationException("Missing map from " + source.GetType() + " to " + typeof(TDestination));
            }
            var destination = Activator.CreateInstance<TDestination>();
            // Only members configured through ForMember or ForAllMembers are set here. AutoMapper
            // would also fill destination members whose names match source members, but this stub
            // leaves them at the values the constructor gave.
            foreach (var member in members)
            {
                if (member.Value != null)
                {
                    var value = member.Value(source);
                    var property = typeof(TDestination).GetProperty(member.Key);
                    var type = property.PropertyType;
                    property.SetValue(destination, value == null && type.IsValueType ? Activator.CreateInstance(type)
                        : value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type));
                }
            }
            return destination;
        }
    }

    public interface IMappingExpression<TSource, TDestination>
    {
        IMappingExpression<TSource, TDestination> ForMember(Expression<Func<TDestination, object>> destinationMember, Action<IMemberConfigurationExpression<TSource>> memberOptions);

        void ForAllMembers(Action<IMemberConfigurationExpression<TSource>> memberOptions);
    }

    public interface IMemberConfigurationExpression<TSource>
    {
        void MapFrom<TMember>(Func<TSource, TMember> sourceMember);

        void UseValue(object value);

        void Ignore();
    }

    internal class MappingExpression<TSource, TDestination> : IMappingExpression<TSource, TDestination>
    {
        private readonly Dictionary<string, Func<object, object>> _members;

        public MappingExpression(Dictionary<string, Func<object, object>> members)
        {
            _members = members;
        }

        public IMappingExpression<TSource, TDestination> ForMember(Expression<Func<TDestination, object>> destinationMember, Action<IMemberConfigurationExpression<TSource>> memberOptions)
        {
            var body = destinationMember.Body is UnaryExpression convert ? convert.Operand : destinationMember.Body;
            memberOptions(new MemberConfiguration(_members, ((MemberExpression)body).Member.Name));
            return this;
        }

        public void ForAllMembers(Action<IMemberConfigurationExpression<TSource>> memberOptions)
        {
            foreach (var property in typeof(TDestination).GetProperties())
            {
                memberOptions(new MemberConfiguration(_members, property.Name));
            }
        }

        private class MemberConfiguration : IMemberConfigurationExpression<TSource>
        {
            private readonly Dictionary<string, Func<object, object>> _members;
            private readonly string _property;

            public MemberConfiguration(Dictionary<string, Func<object, object>> members, string property)
            {
                _members = members;
                _property = property;
            }

            public void MapFrom<TMember>(Func<TSource, TMember> sourceMember)
            {
                _members[_property] = source => sourceMember((TSource)source);
            }

            public void UseValue(object value)
            {
                _members[_property] = source => value;
            }

            public void Ignore()
            {
                _members[_property] = null;
            }
        }
    }
}
