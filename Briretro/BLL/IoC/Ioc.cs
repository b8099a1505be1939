/*
 * Static access to the Autofac container; Container must be set before any Resolve, and
 * ResolveLazy delays resolution until Value is first read.
 */
using System;
using Autofac;

namespace Briretro.BLL.IoC
{
    public static class Ioc
    {
        public static IContainer Container { get; set; }

        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        public static object Resolve(Type type)
        {
            return Container.Resolve(type);
        }

        public static Lazy<T> ResolveLazy<T>()
        {
            return new Lazy<T>(Resolve<T>);
        }
    }
}
