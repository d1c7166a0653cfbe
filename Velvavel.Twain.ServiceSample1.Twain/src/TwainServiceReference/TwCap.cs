namespace Velvavel.Twain.ServiceSample1.TwainServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TwCap", Namespace="http://schemas.datacontract.org/2004/07/Velvavel.Twain")]
    public enum TwCap : ushort {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        XferCount = 1,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ICompression = 256,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IPixelType = 257,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IUnits = 258,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IXferMech = 259,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoBright = 4352,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Brightness = 4353,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Contrast = 4355,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CustHalftone = 4356,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExposureTime = 4357,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Filter = 4358,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FlashUsed = 4359,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Gamma = 4360,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Halftones = 4361,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Highlight = 4362,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageFileFormat = 4364,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LampState = 4365,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LightSource = 4366,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Orientation = 4368,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PhysicalWidth = 4369,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PhysicalHeight = 4370,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Shadow = 4371,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Frames = 4372,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        XNativeResolution = 4374,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        YNativeResolution = 4375,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        XResolution = 4376,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        YResolution = 4377,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MaxFrames = 4378,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Tiles = 4379,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BitOrder = 4380,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CcittKFactor = 4381,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LightPath = 4382,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PixelFlavor = 4383,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PlanarChunky = 4384,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Rotation = 4385,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedSizes = 4386,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Threshold = 4387,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        XScaling = 4388,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        YScaling = 4389,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BitOrderCodes = 4390,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PixelFlavorCodes = 4391,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JpegPixelType = 4392,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeFill = 4394,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BitDepth = 4395,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BitDepthReduction = 4396,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UndefinedImageSize = 4397,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageDataSet = 4398,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExtImageInfo = 4399,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MinimumHeight = 4400,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MinimumWidth = 4401,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoDiscardBlankPages = 4404,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FlipRotation = 4406,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeDetectionEnabled = 4407,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedBarCodeTypes = 4408,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeMaxSearchPriorities = 4409,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeSearchPriorities = 4410,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeSearchMode = 4411,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeMaxRetries = 4412,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BarCodeTimeout = 4413,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ZoomFactor = 4414,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeDetectionEnabled = 4415,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedPatchCodeTypes = 4416,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeMaxSearchPriorities = 4417,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeSearchPriorities = 4418,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeSearchMode = 4419,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeMaxRetries = 4420,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PatchCodeTimeout = 4421,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FlashUsed2 = 4422,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageFilter = 4423,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoiseFilter = 4424,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OverScan = 4425,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticBorderDetection = 4432,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticDeskew = 4433,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticRotate = 4434,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JpegQuality = 4435,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederType = 4436,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IccProfile = 4437,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoSize = 4438,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticCropUsesFrame = 4439,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticLengthDetection = 4440,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticColorEnabled = 4441,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticColorNonColorPixelType = 4442,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ColorManagementEnabled = 4443,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageMerge = 4444,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageMergeHeightThreshold = 4445,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedExtImageInfo = 4446,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FilmType = 4447,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Mirror = 4448,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JpegSubSampling = 4449,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Author = 4096,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Caption = 4097,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederEnabled = 4098,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederLoaded = 4099,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeDate = 4100,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedCaps = 4101,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExtendedCaps = 4102,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoFeed = 4103,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClearPage = 4104,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeedPage = 4105,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RewindPage = 4106,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Indicators = 4107,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedCapsExt = 4108,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PaperDetectable = 4109,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UIControllable = 4110,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceOnline = 4111,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutoScan = 4112,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ThumbnailsEnabled = 4113,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Duplex = 4114,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DuplexEnabled = 4115,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EnableDSUIOnly = 4116,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CustomDSData = 4117,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Endorser = 4118,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JobControl = 4119,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Alarms = 4120,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AlarmVolume = 4121,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticCapture = 4122,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeBeforeFirstCapture = 4123,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeBetweenCaptures = 4124,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClearBuffers = 4125,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MaxBatchBuffers = 4126,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceTimeDate = 4127,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PowerSupply = 4128,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CameraPreviewUI = 4129,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceEvent = 4130,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SerialNumber = 4132,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Printer = 4134,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterEnabled = 4135,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndex = 4136,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterMode = 4137,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterString = 4138,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterSuffix = 4139,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Language = 4140,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederAlignment = 4141,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederOrder = 4142,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReacquireAllowed = 4144,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BatteryMinutes = 4146,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BatteryPercentage = 4147,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CameraSide = 4148,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Segmented = 4149,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CameraEnabled = 4150,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CameraOrder = 4151,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MicrEnabled = 4152,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederPrep = 4153,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FeederPocket = 4154,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AutomaticSenseMedium = 4155,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CustomInterfaceGuid = 4156,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedCapsSegmentUnique = 4157,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SupportedDats = 4158,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DoubleFeedDetection = 4159,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DoubleFeedDetectionLength = 4160,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DoubleFeedDetectionSensitivity = 4161,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DoubleFeedDetectionResponse = 4162,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PaperHandling = 4163,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IndicatorsMode = 4164,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterVerticalOffset = 4165,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PowerSaveTime = 4166,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterCharRotation = 4167,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterFontStyle = 4168,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndexLeadChar = 4169,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndexMaxValue = 4170,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndexNumDigits = 4171,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndexStep = 4172,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterIndexTrigger = 4173,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrinterStringPreview = 4174,
    }
}
