namespace Configurator
{
    // Тип контроллера
    public enum DeviceType
    {
        Undefined,
        fvc1,
        fvc3,
        fvc_m01,
        fvc3_m01,
        fvc0_m01,
        VFD1_m01
    }

    // Набор настроек, нумерация с единицы
    public enum SetupN
    {
        Setup1 = 1,
        Setup2 = 2
    }
}
