using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Coletor_Launcher.Service.Shared
{
    public static class ThemeManager
    {
        /// <summary>
        /// Aplica o tema sazonal (Natal) alterando UI e cor da sombra se estiver em dezembro.
        /// </summary>
        public static void AplicarTemaSazonal(Grid decorationGrid, Border rootBorder, DropShadowEffect shadow)
        {
            try
            {
                if (DateTime.Now.Month == 12)
                {
                    if (decorationGrid != null)
                    {
                        decorationGrid.Visibility = Visibility.Visible;
                    }

                    if (shadow != null)
                    {
                        shadow.Color = (Color)ColorConverter.ConvertFromString("#D32F2F");
                        shadow.Opacity = 0.5;
                        shadow.BlurRadius = 35;
                    }
                }
            }
            catch
            {
                // Falha de UI não deve travar a inicialização do launcher
            }
        }
    }
}
