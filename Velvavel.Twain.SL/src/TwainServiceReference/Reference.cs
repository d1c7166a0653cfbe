namespace Velvavel.Twain.SL.TwainServiceReference {
    using System.Runtime.Serialization;
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SourcePlatform", Namespace="http://schemas.datacontract.org/2004/07/Velvavel.Twain.Service")]
    public enum SourcePlatform : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        X86_32 = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        X86_64 = 1,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TwCap", Namespace="http://schemas.datacontract.org/2004/07/Velvavel.Twain")]
    public enum TwCap : ushort {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        XferCount = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ICompression = 256,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IPixelType = 257,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IUnits = 258,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IXferMech = 259,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoBright = 4352,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Brightness = 4353,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Contrast = 4355,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CustHalftone = 4356,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExposureTime = 4357,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Filter = 4358,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FlashUsed = 4359,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Gamma = 4360,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Halftones = 4361,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Highlight = 4362,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageFileFormat = 4364,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LampState = 4365,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LightSource = 4366,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Orientation = 4368,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PhysicalWidth = 4369,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PhysicalHeight = 4370,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Shadow = 4371,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Frames = 4372,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        XNativeResolution = 4374,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        YNativeResolution = 4375,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        XResolution = 4376,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        YResolution = 4377,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MaxFrames = 4378,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Tiles = 4379,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BitOrder = 4380,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CcittKFactor = 4381,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LightPath = 4382,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PixelFlavor = 4383,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PlanarChunky = 4384,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Rotation = 4385,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedSizes = 4386,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Threshold = 4387,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        XScaling = 4388,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        YScaling = 4389,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BitOrderCodes = 4390,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PixelFlavorCodes = 4391,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JpegPixelType = 4392,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeFill = 4394,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BitDepth = 4395,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BitDepthReduction = 4396,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UndefinedImageSize = 4397,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageDataSet = 4398,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExtImageInfo = 4399,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MinimumHeight = 4400,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MinimumWidth = 4401,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoDiscardBlankPages = 4404,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FlipRotation = 4406,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeDetectionEnabled = 4407,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedBarCodeTypes = 4408,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeMaxSearchPriorities = 4409,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeSearchPriorities = 4410,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeSearchMode = 4411,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeMaxRetries = 4412,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeTimeout = 4413,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ZoomFactor = 4414,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeDetectionEnabled = 4415,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedPatchCodeTypes = 4416,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeMaxSearchPriorities = 4417,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeSearchPriorities = 4418,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeSearchMode = 4419,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeMaxRetries = 4420,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeTimeout = 4421,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FlashUsed2 = 4422,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageFilter = 4423,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoiseFilter = 4424,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OverScan = 4425,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticBorderDetection = 4432,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticDeskew = 4433,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticRotate = 4434,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JpegQuality = 4435,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederType = 4436,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IccProfile = 4437,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoSize = 4438,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticCropUsesFrame = 4439,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticLengthDetection = 4440,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticColorEnabled = 4441,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticColorNonColorPixelType = 4442,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ColorManagementEnabled = 4443,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageMerge = 4444,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageMergeHeightThreshold = 4445,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedExtImageInfo = 4446,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FilmType = 4447,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Mirror = 4448,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JpegSubSampling = 4449,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Author = 4096,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Caption = 4097,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederEnabled = 4098,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederLoaded = 4099,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeDate = 4100,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedCaps = 4101,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExtendedCaps = 4102,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoFeed = 4103,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClearPage = 4104,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeedPage = 4105,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RewindPage = 4106,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Indicators = 4107,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedCapsExt = 4108,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PaperDetectable = 4109,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UIControllable = 4110,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceOnline = 4111,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoScan = 4112,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ThumbnailsEnabled = 4113,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Duplex = 4114,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DuplexEnabled = 4115,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EnableDSUIOnly = 4116,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CustomDSData = 4117,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Endorser = 4118,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JobControl = 4119,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Alarms = 4120,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AlarmVolume = 4121,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticCapture = 4122,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeBeforeFirstCapture = 4123,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeBetweenCaptures = 4124,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClearBuffers = 4125,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MaxBatchBuffers = 4126,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceTimeDate = 4127,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PowerSupply = 4128,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CameraPreviewUI = 4129,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceEvent = 4130,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SerialNumber = 4132,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Printer = 4134,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterEnabled = 4135,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndex = 4136,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterMode = 4137,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterString = 4138,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterSuffix = 4139,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Language = 4140,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederAlignment = 4141,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederOrder = 4142,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReacquireAllowed = 4144,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BatteryMinutes = 4146,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BatteryPercentage = 4147,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CameraSide = 4148,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Segmented = 4149,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CameraEnabled = 4150,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CameraOrder = 4151,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MicrEnabled = 4152,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederPrep = 4153,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederPocket = 4154,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticSenseMedium = 4155,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CustomInterfaceGuid = 4156,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedCapsSegmentUnique = 4157,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedDats = 4158,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DoubleFeedDetection = 4159,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DoubleFeedDetectionLength = 4160,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DoubleFeedDetectionSensitivity = 4161,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DoubleFeedDetectionResponse = 4162,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PaperHandling = 4163,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IndicatorsMode = 4164,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterVerticalOffset = 4165,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PowerSaveTime = 4166,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterCharRotation = 4167,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterFontStyle = 4168,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndexLeadChar = 4169,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndexMaxValue = 4170,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndexNumDigits = 4171,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndexStep = 4172,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndexTrigger = 4173,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterStringPreview = 4174,
    }
}

namespace Velvavel.Twain.SL.TwainServiceReference {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DsmVersion", Namespace="http://schemas.datacontract.org/2004/07/Velvavel.Twain.Service")]
    public enum DsmVersion : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        V1 = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        V2 = 1,
    }
}

namespace Velvavel.Twain.SL.TwainServiceReference {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.scanhost.example/twain", ConfigurationName="TwainServiceReference.ITwainService")]
    public interface ITwainService {
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://www.scanhost.example/twain/ITwainService/GetSources", ReplyAction="http://www.scanhost.example/twain/ITwainService/GetSourcesResponse")]
        System.IAsyncResult BeginGetSources(System.AsyncCallback callback, object asyncState);
        
        System.Collections.ObjectModel.Collection<Source> EndGetSources(System.IAsyncResult result);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://www.scanhost.example/twain/ITwainService/GetCaps", ReplyAction="http://www.scanhost.example/twain/ITwainService/GetCapsResponse")]
        System.IAsyncResult BeginGetCaps(Source source, System.Collections.ObjectModel.Collection<TwCap> caps, System.AsyncCallback callback, object asyncState);
        
        System.Collections.ObjectModel.Collection<CapEnum> EndGetCaps(System.IAsyncResult result);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://www.scanhost.example/twain/ITwainService/Acquire", ReplyAction="http://www.scanhost.example/twain/ITwainService/AcquireResponse")]
        System.IAsyncResult BeginAcquire(Source source, System.Collections.ObjectModel.Collection<CapEnum> caps, System.AsyncCallback callback, object asyncState);
        
        byte[] EndAcquire(System.IAsyncResult result);
    }
}

namespace Velvavel.Twain.SL.TwainServiceReference {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.scanhost.example/twain", ConfigurationName="TwainServiceReference.IPolicyRetriever")]
    public interface IPolicyRetriever {
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://www.scanhost.example/twain/IPolicyRetriever/GetSilverlightPolicy", ReplyAction="http://www.scanhost.example/twain/IPolicyRetriever/GetSilverlightPolicyResponse")]
        System.IAsyncResult BeginGetSilverlightPolicy(System.AsyncCallback callback, object asyncState);
        
        byte[] EndGetSilverlightPolicy(System.IAsyncResult result);
    }
}
