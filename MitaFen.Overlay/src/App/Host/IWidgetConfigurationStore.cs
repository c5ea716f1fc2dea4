using System.Threading.Tasks;
using MitaFen.Core;

namespace App.Host;

/// <summary>
/// Loads and saves widget configuration; SaveAsync by default runs Save on the thread pool.
/// </summary>
internal interface IWidgetConfigurationStore
{
    WidgetConfiguration Load();

    void Save(WidgetConfiguration value);

    Task SaveAsync(WidgetConfiguration value)
    {
        return Task.Run(() => Save(value));
    }
}
