namespace Configurator
{
    /// <summary>
    /// Одна строка сводного отчёта.
    /// </summary>
    public class ReportRow
    {
        /// <summary>
        /// Parameter number as shown in the report.
        /// </summary>
        public string Number { get; set; }       // "5-05"
        public string Name { get; set; }         // подпись параметра
        /// <summary>
        /// Value read from setup 1. Setup2 holds setup 2.
        /// </summary>
        public string Setup1 { get; set; }
        public string Setup2 { get; set; }
        public string Default { get; set; }
        public string Description { get; set; }  // краткое назначение
    }
}
