// 替身：实体服务（VALRELIO.Runtime.EntityService）的 iBATIS 属性存取器工厂，按名称（不区分大小写）反射读写对象的公共属性。
using System;
using System.Reflection;
using Ibatis.Common.Utilities;
using Ibatis.Common.Utilities.Objects.Members;

namespace VALRELIO.Runtime.EntityService.Ibatis.Properties
{
    public class GDOPropertyGetAccessorFactory : IGetAccessorFactory
    {
        public IGetAccessor CreateGetAccessor(Type targetType, string name)
        {
            return PropertyAccessor.Create(targetType, name);
        }
    }

    public class GDOPropertySetAccessorFactory : ISetAccessorFactory
    {
        public ISetAccessor CreateSetAccessor(Type targetType, string name)
        {
            return PropertyAccessor.Create(targetType, name);
        }
    }

    internal class PropertyAccessor : IGetAccessor, ISetAccessor
    {
        private readonly PropertyInfo _property;

        private PropertyAccessor(PropertyInfo property)
        {
            _property = property;
        }

        public static PropertyAccessor Create(Type targetType, string name)
        {
            PropertyInfo property = targetType.GetProperty(name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return property == null ? null : new PropertyAccessor(property);
        }

        public object Get(object target)
        {
            return _property.GetValue(target);
        }

        public void Set(object target, object value)
        {
            _property.SetValue(target, TypeUtils.ChangeType(value, _property.PropertyType));
        }
    }
}
