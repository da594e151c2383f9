using System;

namespace Configurator.Annotations
{
    // Метод, который уведомляет об изменении свойства
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
