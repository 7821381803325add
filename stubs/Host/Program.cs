/*
 * Stand-in for the host application that loads the module; it is the start. It does the host's
 * part and no more: it reads the local database settings, creates the tables that the module
 * names, initializes the module and shows a window whose menu holds the module's entries with
 * their text and icon. Choosing an entry shows a new instance of its view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Core.Utils;
using Module.Bos6000.Spc;
using SolleRa.Config;
using SolleRa.Sugar;
using SolleRa.WpfModule.Data;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// 启动宿主并加载模块
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            app.Startup += async (_, _) =>
            {
                var cfg = ConfigManager.Instance.LoadConfig<DatabaseSettings>(Constants.LocalDbConfigFilePath)
                    ?? throw new InvalidOperationException($"获取本地数据库配置失败: {Constants.LocalDbConfigFilePath}");
                var module = new Bos6000SpcModule();
                new Sugar(cfg.ToSugarConfig()).GetDb().CodeFirst.InitTables([.. module.GetDatabaseTableTypes()]);
                await module.InitializeAsync();

                var content = new ContentControl();
                var menu = new Menu();
                foreach (var entry in module.GetMenuConfigurations())
                {
                    var item = new MenuItem
                    {
                        Header = entry.Text,
                        Icon = new Image { Source = new BitmapImage(new Uri(entry.ImagePath)), Width = 16, Height = 16 },
                    };
                    item.Click += (_, _) => content.Content = Activator.CreateInstance(entry.ViewType);
                    menu.Items.Add(item);
                }
                var root = new DockPanel();
                DockPanel.SetDock(menu, Dock.Top);
                root.Children.Add(menu);
                root.Children.Add(content);
                new Window { Title = module.ModuleName, Width = 1280, Height = 800, Content = root }.Show();
            };
            app.Run();
        }
    }
}
