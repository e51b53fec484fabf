@rem A stand-in installer served by the stub portal server's update feed.
@echo Task Reminder stand-in installer: nothing to install.
