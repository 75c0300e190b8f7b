/*
 * Wraps a label item as a bindable row with a selection flag and a copy count from 1 to 999. The
 * raw quantity text is kept next to the last valid count. Copies writes through QuantityText,
 * which parses the text and raises change notices.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using MibeLor.Labels.Core;
namespace MibeLor.Labels;
public sealed class LabelRow:INotifyPropertyChanged
{
    bool selected; int copies; string quantityText;
    public LabelRow(LabelItem item) => (Item, copies, quantityText)=(item, 1, "1");
    public LabelItem Item { get; }
    public bool Selected { get=>selected; set { selected=value; Changed(); Changed(nameof(AddText)); } }
    public string AddText=>Selected?"+ Agregar":"Agregar";
    public int Copies { get=>copies; set { if(value<1||value>999) throw new ArgumentOutOfRangeException(nameof(value), "De 1 a 999 copias."); QuantityText=value.ToString(CultureInfo.InvariantCulture); } }
    public string QuantityText
    {
        get=>quantityText;
        set
        {
            quantityText=value;
            // Invalid text such as "0" or "1a" keeps the previous count, and HasQuantityError then
            // reports true.
            if(TryQuantity(out var parsed)) copies=parsed;
            Changed(); Changed(nameof(Copies)); Changed(nameof(HasQuantityError));
        }
    }
    public bool HasQuantityError => !TryQuantity(out _);
    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" counts as an error.
    /// </summary>
    bool TryQuantity(out int value) => int.TryParse(quantityText, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value is >=1 and <=999;
    public event PropertyChangedEventHandler? PropertyChanged;
    void Changed([CallerMemberName] string? property=null)=>PropertyChanged?.Invoke(this,new(property));
}
