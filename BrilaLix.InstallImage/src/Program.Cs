using System;
using System.Threading;
using BrilaLix.Common;

namespace BrilaLix.InstallImage
{
    class Program
    {
        private static Mutex sLock = null;
        private static IImageFactory imageFactory;
        private static IImageOperation imageOperation;

        static void Main(string[] args)
        {
            InitLog();

            Opt opt = new Opt();
            opt.Parse(args);

            if (ProcessUtils.CheckAlreadyRunningAndTakeLock(ProcessUtils.S_InstallImageLock, ref sLock))
            {
                Logger.Info("Another instance of ImageInstall is already running");
                Environment.Exit((int)InstallImageCodes.ANOTHER_INSTANCE_RUNNING);
            }

            if (args != null && args.Length > 0)
            {
                ImageOperation imageOp = GetOperation(args[0]);
                imageFactory = new ImageFactory();
                imageOperation = imageFactory.GetImageOperation(imageOp);
                imageOperation.PerformOperation(opt);
            }
        }

        private static ImageOperation GetOperation(string arg)
        {
            return (ImageOperation)Enum.Parse(typeof(ImageOperation), arg, true);
        }

        private static void InitLog()
        {
            Logger.InitUserLog();
            Console.SetOut(Logger.GetWriter());
            Logger.Info("Image installation started");
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledException_Handler);
        }

        /// <summary>
        /// capture unhandled exception, print and exit
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void UnhandledException_Handler(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine(e.ExceptionObject.ToString());
			Environment.Exit((int)InstallImageCodes.UNHANDLED_EXCEPTION);
        }
    }
}
