namespace CalleLix.Application;
