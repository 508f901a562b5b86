/*
 * Walks the item containers of an ItemsControl by index, without copying them, and yields only the
 * containers that are MenuItem.
 */
namespace Wellavik.UI.Controls;

/// <summary>Aufzählt die erzeugten Container der Kinder, ohne sie in ein Array oder eine Liste zu kopieren.</summary>
internal readonly struct KinderFolge
{
    private readonly ItemsControl _besitzer;

    public KinderFolge(ItemsControl besitzer)
    {
        _besitzer = besitzer;
    }

    public Enumerator GetEnumerator() => new(_besitzer);

    public struct Enumerator
    {
        private ItemsControl _besitzer;
        /// <summary>
        /// Starts at -1 so that the first MoveNext pre-increments it to index 0.
        /// </summary>
        private int _index = -1;
        private MenuItem _aktuell;

        public Enumerator(ItemsControl besitzer)
        {
            _besitzer = besitzer;
        }

        public MenuItem Current { readonly get => _aktuell; private set => _aktuell = value; }

        public bool MoveNext()
        {
            // The count is read again on each call, so items added or removed between steps change
            // where the walk ends.
            int anzahl = _besitzer.Items.Count;
            while (++_index < anzahl)
            {
                // Skips any index that has no generated container or whose container is not a
                // MenuItem.
                if (_besitzer.ItemContainerGenerator.ContainerFromIndex(_index) is MenuItem item)
                {
                    Current = item;
                    return true;
                }
            }
            return false;
        }
    }
}
