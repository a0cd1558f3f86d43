/* jquery stand-in for the example store */ var jQuery = {};
