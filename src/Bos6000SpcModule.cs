/*
 * Registers the SPC view with the host application. It declares BosRecord as the only table type
 * this module needs and adds a single menu entry, "BOS SPC", that opens BosSpcView with an icon
 * taken from this assembly's resources. It reports that there is no settings page, and its
 * initialization does nothing except return success.
 */
using AutoMapper;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolleRa.WpfModule.Menu;
using SolleRa.WpfModule.Module;
using Biz.Bos6000;
using Module.Bos6000.Spc.Views;

namespace Module.Bos6000.Spc;

public class Bos6000SpcModule : ModuleBase
{
    private static IMapper _mapper;

    public override string ModuleId { get; } = "Bos6000SpcModule";
    public override string ModuleName { get; } = "博世点焊Spc模块";
    public override bool HasSettingsPage => false;

    public override List<Type> GetDatabaseTableTypes()
    {
        return new List<Type>() { typeof(BosRecord) };
    }

    public override async Task<bool> InitializeAsync()
    {
        return true;
    }

    public override List<IMenuConfig> GetMenuConfigurations()
    {
        return new List<IMenuConfig>() { MenuItem.For<BosSpcView>()
            .WithText("BOS SPC")
            .WithImagePath("pack://application:,,,/SolleRa.WpfModule.Module.Bos6000.Spc;component/Resources/Images/Analysis.png")
            .Build() };
    }
}
