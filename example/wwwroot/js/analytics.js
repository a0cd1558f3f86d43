/* analytics.js */ var analytics = true;
