/*
 * Stand-in for the SolleRa host framework, which this repository does not hold: only the members
 * that the module calls. Settings are JSON files, the database is reached through the SqlSugar
 * stand-in, the log goes to standard error and the message boxes are WPF's own.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using SqlSugar;
using SolleRa.WpfModule.Menu;

namespace Core.Utils
{
    /// <summary>
    /// 常量
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// 本地数据库配置文件路径
        /// </summary>
        public static string LocalDbConfigFilePath { get; } =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "LocalDbConfig.json");
    }
}

namespace SolleRa.Config
{
    /// <summary>
    /// 配置管理器
    /// </summary>
    public class ConfigManager
    {
        /// <summary>
        /// 实例
        /// </summary>
        public static ConfigManager Instance { get; } = new();

        /// <summary>
        /// 读取JSON配置文件，文件不存在时返回null
        /// </summary>
        public T? LoadConfig<T>(string path) where T : class =>
            File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
    }
}

namespace SolleRa.WpfModule.Data
{
    /// <summary>
    /// 数据库配置
    /// </summary>
    public class DatabaseSettings
    {
        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnectionString { get; set; } = string.Empty;

        /// <summary>
        /// 转换为SqlSugar连接配置
        /// </summary>
        public ConnectionConfig ToSugarConfig() => new() { ConnectionString = ConnectionString };
    }
}

namespace SolleRa.Sugar
{
    /// <summary>
    /// 数据库访问
    /// </summary>
    public class Sugar(ConnectionConfig config)
    {
        private readonly SqlSugarClient _db = new(config);

        /// <summary>
        /// 获取数据库客户端
        /// </summary>
        public SqlSugarClient GetDb() => _db;
    }
}

namespace SolleRa.Logger
{
    /// <summary>
    /// 日志
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// 记录错误
        /// </summary>
        public static void Error(string message, Exception? exception = null) =>
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ERROR {message} {exception}");
    }
}

namespace SolleRa.WpfModule.Menu
{
    /// <summary>
    /// 菜单配置
    /// </summary>
    public interface IMenuConfig
    {
        /// <summary>
        /// 菜单文字
        /// </summary>
        string Text { get; }

        /// <summary>
        /// 图标路径
        /// </summary>
        string ImagePath { get; }

        /// <summary>
        /// 打开的视图类型
        /// </summary>
        Type ViewType { get; }
    }

    /// <summary>
    /// 菜单项及其构建器
    /// </summary>
    public class MenuItem : IMenuConfig
    {
        public string Text { get; private set; } = string.Empty;
        public string ImagePath { get; private set; } = string.Empty;
        public Type ViewType { get; private init; } = typeof(object);

        /// <summary>
        /// 创建打开指定视图的菜单项
        /// </summary>
        public static MenuItem For<TView>() => new() { ViewType = typeof(TView) };

        /// <summary>
        /// 设置菜单文字
        /// </summary>
        public MenuItem WithText(string text)
        {
            Text = text;
            return this;
        }

        /// <summary>
        /// 设置图标路径
        /// </summary>
        public MenuItem WithImagePath(string imagePath)
        {
            ImagePath = imagePath;
            return this;
        }

        /// <summary>
        /// 生成菜单配置
        /// </summary>
        public IMenuConfig Build() => this;
    }
}

namespace SolleRa.WpfModule.Module
{
    /// <summary>
    /// 模块基类
    /// </summary>
    public abstract class ModuleBase
    {
        /// <summary>
        /// 模块标识
        /// </summary>
        public abstract string ModuleId { get; }

        /// <summary>
        /// 模块名称
        /// </summary>
        public abstract string ModuleName { get; }

        /// <summary>
        /// 是否有设置页
        /// </summary>
        public abstract bool HasSettingsPage { get; }

        /// <summary>
        /// 模块所需的数据库表类型，由宿主建表
        /// </summary>
        public abstract List<Type> GetDatabaseTableTypes();

        /// <summary>
        /// 初始化模块
        /// </summary>
        public abstract Task<bool> InitializeAsync();

        /// <summary>
        /// 模块的菜单项
        /// </summary>
        public abstract List<IMenuConfig> GetMenuConfigurations();
    }
}

namespace SolleRa.WpfModule.Controls.Controls
{
    /// <summary>
    /// 消息框
    /// </summary>
    public static class MessageBox
    {
        /// <summary>
        /// 显示消息
        /// </summary>
        public static void Show(string message) => System.Windows.MessageBox.Show(message);

        /// <summary>
        /// 显示成功消息
        /// </summary>
        public static void Success(string message) =>
            System.Windows.MessageBox.Show(message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// 显示错误消息
        /// </summary>
        public static void Error(string title, string message) =>
            System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
