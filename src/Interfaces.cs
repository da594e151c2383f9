using System.Threading.Tasks;

namespace Configurator
{
    public interface IDevice
    {
    }

    public interface IPort
    {
    }

    // Визуальное представление (вкладка) устройства
    public interface IView
    {
        void Close();
    }

    // Действие после записи каждого параметра
    public interface ISpecificAction
    {
        Task Do(ushort address, byte index);
    }
}
